namespace OpenIPTV.Core.Sources;

using System;
using System.Collections.Generic;
using System.Linq;
using OpenIPTV.Core.Models;

/// <summary>
/// Merges a fresh <see cref="Harvest"/> into the existing catalog, applying the
/// manual blocklist and the include-NSFW setting, and producing the new persistable
/// <see cref="Catalog"/>. Pure function.
/// </summary>
public static class CatalogMerger
{
	/// <summary>
	/// Streams counts streams across all channels in the resulting catalog, including carried-over
	/// ones.
	/// </summary>
	public sealed record MergeResult(Catalog Catalog, int Channels, int Streams, int SkippedBlocked, int SkippedNsfw, int Removed);

	/// <param name="prune">Drop catalog channels/streams the current harvest no longer produced. The caller
	/// must ensure the harvest covers its full source set (a partial crawl has no business pruning).</param>
	public static MergeResult Merge(Catalog old, Harvest h, AppSettings settings, bool prune, DateTime now) // "now" captured once by the caller — no hidden DateTime.UtcNow side channel
	{
		Catalog cat = new() { LastSync = now };

		// Start from the old code→name maps (so names learned long ago survive), then let fresh data override.
		foreach ((string k, string v) in old.Countries)
		{
			cat.Countries[k] = v;
		}

		foreach ((string k, string v) in old.Languages)
		{
			cat.Languages[k] = v;
		}

		foreach ((string k, string v) in old.Categories)
		{
			cat.Categories[k] = v;
		}

		// Harvest names are applied after the old ones, so a code present in both takes the fresh
		// name.
		foreach ((string k, string v) in h.Countries)
		{
			cat.Countries[k] = v;
		}

		foreach ((string k, string v) in h.Languages)
		{
			cat.Languages[k] = v;
		}

		foreach ((string k, string v) in h.Categories)
		{
			cat.Categories[k] = v;
		}

		// Streams are grouped by channel id once here so each channel finds its own streams
		// without scanning the whole harvest.
		Dictionary<string, List<StreamRec>> streamsByChan = h.Streams.Values.GroupBy(s => s.ChannelId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
		int blocked = 0, nsfw = 0, total = 0;

		foreach ((string tvgId, ChannelRec c) in h.Channels)
		{
			// A channel with no harvested streams is kept only when the setting allows. It then
			// gets no fresh streams, just any old ones carried over when not pruning.
			if (!streamsByChan.TryGetValue(tvgId, out List<StreamRec>? freshStreams) || freshStreams.Count == 0)
			{
				if (!settings.KeepChannelsWithoutStreams) { continue; }
			}

			// The blocklist is checked before the NSFW filter, so a channel that is both counts
			// only as blocked.
			if (h.Blocklist.Contains(tvgId)) { blocked++; continue; }
			if (c.IsNsfw && !settings.IncludeNsfw) { nsfw++; continue; }

			old.Channels.TryGetValue(tvgId, out Channel? oldCh);
			Channel ch = new()
			{
				Id = tvgId,
				Name = c.Name.Value ?? tvgId, // "?? tvgId" is defensive only.
				AltNames = c.AltNames.OrderBy(x => x, StringComparer.Ordinal).ToList(), // order for stable diffs
				Categories = c.Categories.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
				Languages = c.Languages.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
				CountryCode = c.Country.Value?.ToUpperInvariant(),
				LogoUrl = c.Logo.Value,
				Website = c.Website.Value,
				IsNsfw = c.IsNsfw,
				Origins = c.Origins.OrderBy(x => x, StringComparer.Ordinal).ToList(), // order for stable diffs
				FirstSeen = oldCh?.FirstSeen ?? now,
				LastSeen = now,
			};
			// Old streams are keyed by URL so their check results, fail count and first-seen date
			// pass to the fresh stream with the same URL. A duplicate URL in the old list makes
			// ToDictionary throw.
			Dictionary<string, StreamInfo> oldStreams = oldCh?.Streams.ToDictionary(s => s.Url, StringComparer.Ordinal) ?? new Dictionary<string, StreamInfo>(StringComparer.Ordinal);
			foreach (StreamRec s in freshStreams ?? new List<StreamRec>())
			{
				oldStreams.TryGetValue(s.Url, out StreamInfo? oldStream);
				ch.Streams.Add(new StreamInfo
				{
					Url = s.Url,
					Title = s.Title,
					Feed = s.Feed,
					Quality = s.Quality,
					Referrer = s.Referrer,
					UserAgent = s.UserAgent,
					Labels = s.Labels.OrderBy(x => x, StringComparer.Ordinal).ToList(), // order for stable diffs
					Origins = s.Origins.OrderBy(x => x, StringComparer.Ordinal).ToList(), // order for stable diffs
					Status = oldStream?.Status ?? Availability.Unchecked,
					LastChecked = oldStream?.LastChecked,
					LastStatus = oldStream?.LastStatus,
					FailCount = oldStream?.FailCount ?? 0,
					FirstSeen = oldStream?.FirstSeen ?? now,
					LastSeen = now,
				});
				oldStreams.Remove(s.Url);
			}
			// Old streams are removed from the map as they are matched, so only URLs missing from this
			// harvest remain to be carried over.
			if (!prune) { ch.Streams.AddRange(oldStreams.Values); } // streams absent from this crawl keep their previous entries
			total += ch.Streams.Count;
			cat.Channels[tvgId] = ch;
		}

		// Channels the latest crawl didn't produce: keep them as-is unless pruning, blocklisted or
		// filtered as NSFW.
		int unchanged = 0;
		foreach ((string tvgId, Channel ch) in old.Channels)
		{
			if (cat.Channels.ContainsKey(tvgId)) { continue; }
			// The blocklist and the NSFW filter also drop old channels the harvest did not keep, even
			// when not pruning, and these count as removed.
			if (prune || h.Blocklist.Contains(tvgId) || (ch.IsNsfw && !settings.IncludeNsfw)) { unchanged++; continue; } // a stale catalog channel must not survive an explicit blocklist or filter
			cat.Channels[tvgId] = ch; // no longer exists upstream — preserved until the feed returns
			total += ch.Streams.Count;
		}
		// Counts every old channel dropped here plus, when pruning, each old stream whose URL no
		// channel kept in the new catalog still carries. For example, 2 dropped channels and 3
		// vanished URLs give 5.
		int removed = unchanged + (prune ? old.Channels.Values.Where(c => cat.Channels.ContainsKey(c.Id)).Sum(c => c.Streams.Count(s => !cat.Channels[c.Id].Streams.Any(n => n.Url == s.Url))) : 0);
		return new MergeResult(cat, cat.Channels.Count, total, blocked, nsfw, removed);
	}
}
