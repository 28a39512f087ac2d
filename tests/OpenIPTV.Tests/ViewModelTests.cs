/*
 * Drives the main window's view model end to end through a VmRig, which holds a loopback playlist
 * of 30 channels. Each test usually syncs first, then sets properties and runs commands. It then
 * asserts on the displayed texts, the grid rows, the player calls, the host's saved settings and
 * sources, and the files written. Effects of debounced input such as SearchText are awaited with
 * Until, which polls for up to about five seconds.
 */
using OpenIPTV.ViewModels;
using OpenIPTV.Core.Services;
using static OpenIPTV.Tests.VmRig;

namespace OpenIPTV.Tests;

public class ViewModelTests
{
    /// <summary>
    /// Takes characters 2 and 3 of each id, so "ch07.us" becomes "07", and joins them in row order.
    /// </summary>
    static string Ids(MainViewModel vm) => string.Join(",", vm.Rows.Select(r => r.Id[2..4]));

    [Fact]
    public async Task Grid_follows_search_facets_status_sort_and_paging()
    {
        using var rig = new VmRig();
        await rig.SyncAsync();
        var vm = rig.Vm;
        // The default status filter shows only active channels: 29 of 30, because ch00's stream
        // answers 404.
        Assert.Equal((29, "of 1"), (vm.MatchCount, vm.PageText));
        Assert.Equal("30 channels · ✅ 29 active · ❌ 1 inactive · ⏳ 0 unchecked — showing 1–29 of 29 (Active)", vm.CountsText);
        Assert.Contains("30 channels (✅ 29 · ❌ 1 · ⏳ 0) · 30 streams (29 active)", vm.TotalsText);

        // With 25 rows a page, the 29 matches fill two pages; page 2 holds ch26 to ch29, and there
        // is no page after it.
        vm.PageSize = 25;
        Assert.Equal("of 2", vm.PageText);
        vm.NextPageCommand.Execute(null);
        Assert.Equal(("26,27,28,29", 2), (Ids(vm), vm.CurrentPage));
        Assert.False(vm.NextPageCommand.CanExecute(null));

        // Only ch00 is inactive.
        vm.StatusFilter = "Inactive";
        Assert.Equal("00", Ids(vm));
        vm.StatusFilter = "All";

        // News holds the even channels, 15 of 30 once the status filter is All.
        vm.CategoryFilter.Options.Single(o => o.Label == "news").IsSelected = true;
        Assert.Equal((15, "of 1"), (vm.MatchCount, vm.PageText));

        // "channel 1" matches Channel 10 to 19, and of those News keeps the even ones, giving five
        // rows.
        vm.SearchText = "channel 1";
        await Until(() => vm.MatchCount == 5);
        Assert.Equal("10,12,14,16,18", Ids(vm));

        // The name sort comes out descending, and the status click then makes Status the first
        // sort, ascending.
        vm.SortByColumn(SortFields.Name);
        Assert.Equal(("18,16,14,12,10", true), (Ids(vm), vm.SortDescending));
        vm.SortByColumn(SortFields.Status);
        Assert.Equal(("Status", false), (vm.Sort1, vm.SortDescending));
        Assert.EndsWith("showing 1–5 of 5 (All)", vm.CountsText);
    }

    [Fact]
    public async Task Selecting_a_row_loads_the_detail_and_play_hands_the_stream_to_the_player()
    {
        using var rig = new VmRig();
        await rig.SyncAsync();
        var vm = rig.Vm;

        // ch01 is the one channel whose playlist entry carries a referrer and a user agent.
        vm.SelectedRow = vm.Rows.Single(r => r.Id == "ch01.us");
        Assert.Equal(("Channel 01", "✅ Active"), (vm.Channel!.Name, vm.ChannelStatusText));
        Assert.StartsWith("Referer: https://ref/  ·  User-Agent: UA  ·  last check: HTTP 200", vm.SourceNotes);
        vm.CopyUrlCommand.Execute(null);
        Assert.Equal(rig.Server.Url("/live.m3u8"), rig.Ui.Copied);

        vm.PlayCommand.Execute(null);
        // The player gets the stream URL, the entry's referrer and user agent, and the 700 ms
        // caching the rig saved in settings.
        Assert.Equal((rig.Server.Url("/live.m3u8"), "https://ref/", "UA", 700), rig.Player.Played);
        await Until(() => vm.IsPlaying);
        Assert.Equal("▶ Channel 01", vm.NowPlaying);
        vm.StopCommand.Execute(null);
        await Until(() => vm.NowPlaying == "");
    }

    [Fact]
    public async Task Sync_now_fills_the_grid_and_the_history()
    {
        // Each answer waits 150 ms and streams are checked one at a time, so the grid can be seen
        // before the run ends.
        using var rig = new VmRig(slowChecks: true);
        rig.Vm.StatusFilter = "All";
        Assert.Equal(0, rig.Vm.MatchCount);
        var finished = false;
        rig.Host.Agent.RunFinished += _ => finished = true;
        var sync = rig.SyncAsync();
        // The merged channels show, and the totals move, while their streams are still being checked.
        await Until(() => rig.Vm.Rows.Count == 30 && !rig.Vm.TotalsText.EndsWith("(0 active)") || finished);
        // The rows and totals showed while the run was still going.
        Assert.False(finished);
        await sync;

        // The harvest identifies itself with "OpenIPTV/" and the app version.
        Assert.Equal("OpenIPTV/" + AppHost.Version, rig.Server.UserAgents["/list.m3u"]);
        await Until(() => rig.Vm.History.Runs.Count == 1);
        var run = rig.Vm.History.Runs[0];
        Assert.Equal(("manual", "ok", "30", "29/30 active"), (run.Trigger, run.Status, run.Channels, run.Checked));
        Assert.StartsWith("Last sync ", rig.Vm.SyncText);
        await Until(() => rig.Vm.Sources.Items[0].LastStatus == "streams=30");
    }

    [Fact]
    public async Task Check_source_now_updates_the_channel_status()
    {
        // Streams are not checked during sync, so every channel stays Unchecked until a recheck.
        using var rig = new VmRig(checkStreams: false);
        rig.Vm.StatusFilter = "All";
        await rig.SyncAsync();
        rig.Vm.SelectedRow = rig.Vm.Rows[0];
        Assert.Equal(("⏳ Unchecked", "not checked yet"), (rig.Vm.ChannelStatusText, rig.Vm.ChannelLastChecked));

        await rig.Vm.RecheckCommand.ExecuteAsync();

        // The first row's only source fails, so the recheck marks it Inactive in both the detail
        // and the grid row.
        Assert.Equal(("❌ Inactive", "0 of 1 sources work."), (rig.Vm.ChannelStatusText, rig.Vm.ChannelMessage));
        Assert.StartsWith("last checked ", rig.Vm.ChannelLastChecked);
        Assert.Equal(Core.Models.Availability.Inactive, rig.Vm.Rows[0].Status);
    }

    [Fact]
    public async Task Exports_write_the_filtered_channels_to_the_chosen_file()
    {
        using var rig = new VmRig();
        await rig.SyncAsync();
        // "channel 2" matches Channel 20 to 29, and all ten are active.
        rig.Vm.SearchText = "channel 2";
        await Until(() => rig.Vm.MatchCount == 10);

        rig.Vm.ExportM3uCommand.Execute(null);
        var m3u = File.ReadAllText(rig.Ui.SavePath);
        // Splitting on "#EXTINF" yields one piece more than the number of entries.
        Assert.Equal(10, m3u.Split("#EXTINF").Length - 1);
        Assert.Contains("tvg-id=\"ch29.us\"", m3u);
        rig.Vm.ExportCsvCommand.Execute(null);
        var csv = File.ReadAllLines(rig.Ui.SavePath);
        // One header line plus ten channel lines.
        Assert.Equal(11, csv.Length);
        // The group comes out lower-cased as "news".
        Assert.StartsWith("ch20.us,Channel 20,news,", csv[1]);
        Assert.Equal($"Exported 10 channels to {rig.Ui.SavePath}", rig.Ui.Infos[^1]);
    }

    [Fact]
    public void Sources_page_adds_validates_and_saves_to_the_host()
    {
        using var rig = new VmRig();
        var page = rig.Vm.Sources;
        page.AddCommand.Execute(null);
        Assert.True(page.IsDirty);
        // An ftp URL is refused and Save reports the error.
        page.Selected!.Url = "ftp://x";
        Assert.False(page.Save());
        Assert.Equal("New playlist: the URL must start with http:// or https://", rig.Ui.Errors[^1]);
        page.Selected.Url = "https://pl.test/x.m3u";
        // An unparseable options string is refused as well.
        page.Selected.Options = "bad";
        Assert.False(page.Save());
        page.Selected.Options = "follow=countries";
        Assert.True(page.Save());

        Assert.Equal(["loopback", "New playlist"], rig.Host.Sources.Select(s => s.Name));
        // The option was saved as "follow" and is read back as "FOLLOW", so the key is looked up
        // without regard to case.
        Assert.Equal("countries", rig.Host.Sources[1].Option("FOLLOW", ""));
        // Revert drops the unsaved defaults and leaves the two saved sources.
        page.DefaultsCommand.Execute(null);
        page.RevertCommand.Execute(null);
        Assert.Equal(2, page.Items.Count);
    }

    [Fact]
    public void Settings_page_saves_refuses_out_of_range_and_applies_the_theme_at_once()
    {
        using var rig = new VmRig();
        var page = rig.Vm.SettingsPage;
        // Zero lies outside 1 to 10080, so Save refuses it.
        page.SyncIntervalMinutes = 0;
        Assert.False(page.Save());
        Assert.Equal("Sync interval (minutes) must be between 1 and 10080.", rig.Ui.Errors[^1]);
        page.SyncIntervalMinutes = 30;
        // A token of only spaces is saved as null.
        page.GithubToken = "  ";
        Assert.True(page.Save());
        Assert.Equal((30, null), (rig.Host.Settings.SyncIntervalMinutes, rig.Host.Settings.GithubToken));

        // The theme is applied and saved at once, but the concurrency edit stays unsaved, so the
        // host still holds 20.
        page.CheckConcurrency = 7;
        page.Theme = "Dark";
        Assert.Equal(("Dark", "Dark", 20), (rig.Ui.Theme, rig.Host.Settings.Theme, rig.Host.Settings.CheckConcurrency));
        page.RevertCommand.Execute(null);
        Assert.Equal(20, page.CheckConcurrency);
    }

    [Fact]
    public async Task History_page_clears_the_log_and_the_history()
    {
        // Skipping the stream checks keeps the sync short.
        using var rig = new VmRig(checkStreams: false);
        await rig.SyncAsync();
        var page = rig.Vm.History;
        await Until(() => page.Runs.Count == 1 && page.LogLines.Count > 0);

        page.ClearLogCommand.Execute(null);
        Assert.Empty(page.LogLines);
        // Clearing the log also empties the log file on disk.
        Assert.Equal("", File.ReadAllText(rig.Host.Store.LogPath));
        page.ClearHistoryCommand.Execute(null);
        Assert.Empty(page.Runs);
        Assert.Empty(rig.Host.Agent.HistorySnapshot());
        // With no runs left, Clear History cannot run.
        Assert.False(page.ClearHistoryCommand.CanExecute(null));
    }

    [Fact]
    public async Task Ui_state_survives_a_restart()
    {
        using var rig = new VmRig();
        await rig.SyncAsync();
        var vm = rig.Vm;
        // The playlist's only country is US, so there is a single option.
        vm.CountryFilter.Options.Single().IsSelected = true;
        (vm.StatusFilter, vm.Sort2, vm.PageSize, vm.Volume, vm.SearchText) = ("All", "Status", 50, 30, "channel");
        vm.SortByColumn(SortFields.Country);

        // Reopen disposes the host and view model and builds new ones on the same folder, so every
        // asserted value must come back from saved state.
        rig.Reopen();
        vm = rig.Vm;
        Assert.Equal(("All", "Country", "Status", false, 50, 30, "channel"),
            (vm.StatusFilter, vm.Sort1, vm.Sort2, vm.SortDescending, vm.PageSize, vm.Volume, vm.SearchText));
        Assert.Equal(["US"], vm.CountryFilter.SelectedValues);
        // The restored volume is applied to the player too.
        Assert.Equal(30, rig.Player.Volume);
        Assert.True(vm.CountryFilter.Options.Single().IsSelected);
        // Status All, the search "channel" and the US filter together match all 30 channels.
        Assert.Equal(30, vm.MatchCount);
    }
}
