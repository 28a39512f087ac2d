using OpenIPTV.Core.Models;

namespace OpenIPTV.Tests;

public class AgentTests
{
    [Fact]
    public async Task Sync_harvests_merges_checks_and_keeps_history_and_log()
    {
        using var rig = new AgentRig();
        var run = await rig.SyncAsync();

        Assert.Equal(("ok", "manual", 2, 2, 2, 1), (run.Status, run.Trigger, run.Channels, run.Streams, run.Checked, run.ActiveStreams));
        Assert.Equal(Availability.Active, rig.Catalog.Get("live.us")!.Status);
        var dead = Assert.Single(rig.Catalog.Get("dead.us")!.Streams);
        Assert.Equal((Availability.Inactive, "HTTP 404"), (dead.Status, dead.LastStatus));
        Assert.Equal("streams=2", rig.Recorded["pl"]);
        Assert.Contains("Harvesting pl (m3u)", File.ReadAllText(rig.Store.LogPath));
        Assert.False(rig.Agent.Status.Running);
        Assert.StartsWith("Last sync ", rig.Agent.Status.LastResult);

        using var again = rig.NewAgent();
        Assert.Equal("ok", Assert.Single(again.HistorySnapshot()).Status);
        again.ClearHistory();
        Assert.Empty(rig.NewAgent().HistorySnapshot());
    }

    [Fact]
    public async Task Recheck_probes_http_and_other_schemes_of_one_channel()
    {
        using var rig = new AgentRig();
        rig.Server.Files["/list.m3u"] += $"#EXTINF:-1 tvg-id=\"live.us\",Live\nrtmp://127.0.0.1:{rig.Server.Port}/x\n";
        rig.Settings.CheckStreamsOnSync = false;
        await rig.SyncAsync();
        Assert.Equal(Availability.Unchecked, rig.Catalog.Get("live.us")!.Status);

        var (active, msg) = await rig.Agent.RecheckChannelAsync("live.us");

        Assert.Equal((2, "2 of 2 sources work."), (active, msg));
        Assert.All(rig.Catalog.Get("live.us")!.Streams, s => Assert.Equal(Availability.Active, s.Status));
        Assert.Equal("This channel is no longer in the catalog.", (await rig.Agent.RecheckChannelAsync("nope")).Message);
    }

    [Fact]
    public async Task Busy_agent_failing_source_cooldown_and_check_limit()
    {
        using var rig = new AgentRig();
        rig.Settings.MaxChecksPerCycle = 1;
        var first = rig.SyncAsync();
        Assert.False(rig.Agent.RunNow("manual"));
        Assert.Equal(1, (await first).Checked);

        // A failing source keeps the channels the others no longer list.
        rig.Server.Files["/list.m3u"] = $"#EXTINF:-1 tvg-id=\"live.us\",Live\n{rig.Server.Url("/live.m3u8")}\n";
        rig.Sources.Add(Support.Source("m3u", rig.Server.Url("/gone.m3u"), "gone"));
        var partial = await rig.SyncAsync();
        Assert.Equal(("partial", 2), (partial.Status, partial.Channels));
        Assert.Contains("404", partial.SourceErrors["gone"]);
        rig.Sources.RemoveAt(1);
        Assert.Equal(1, (await rig.SyncAsync()).Channels);

        rig.Settings.RecheckCooldownSeconds = 3600;
        var before = rig.Catalog.Get("live.us")!.Streams[0].LastChecked;
        Assert.NotNull(before);
        await rig.Agent.RecheckChannelAsync("live.us");
        Assert.Equal(before, rig.Catalog.Get("live.us")!.Streams[0].LastChecked);
    }
}
