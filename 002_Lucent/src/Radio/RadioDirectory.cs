/*
 * Searches a public radio directory over HTTPS and turns its JSON answers into stations, countries
 * and per-genre station counts. Every request goes through GetAsync, which takes the server list
 * that ServersAsync builds once and tries each server in turn. A server that fails is moved to the
 * end of that shared list. SearchAsync can run a name search and a tag search at the same time;
 * each one goes through SearchOnceAsync, which for video-only queries runs one SearchCodecAsync
 * per video codec. Results are merged by id, sorted, filtered by WithoutDuplicates and cut to the
 * query limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lucent.Radio
{
	public sealed class RadioDirectory
	{
		/// <summary>
		/// Requests set their User-Agent on each message, not on this client.
		/// </summary>
		private readonly HttpClient _http;

		public RadioDirectory(HttpClient http, string userAgent)
		{
			_http = http;
			UserAgent = userAgent;
		}

		public async Task<IReadOnlyList<RadioStation>> SearchAsync(RadioQuery query, CancellationToken cancel)
		{
			// When the text is blank, one search runs with the query's tag alone.
			string name = query.Text.Trim();
			if (name.Length == 0)
				return await SearchOnceAsync(query, null, query.Tag, cancel);

			// Directory entries either carry a tag such as "jazz" or mention the
			// field in their name, such as "Smooth Jazz 24/7".
			Task<IReadOnlyList<RadioStation>> byName = SearchOnceAsync(query, name, query.Tag, cancel);
			// Without a tag, the text is also tried as a lowercased tag. With a tag, the name
			// search already filters by that tag, so the second result is empty. Both tasks start
			// before either is awaited, so they run at the same time.
			Task<IReadOnlyList<RadioStation>> byTag = query.Tag == null
				? SearchOnceAsync(query, null, name.ToLowerInvariant(), cancel)
				: Task.FromResult<IReadOnlyList<RadioStation>>(Array.Empty<RadioStation>());
			IEnumerable<RadioStation> nameResults = await byName;
			IEnumerable<RadioStation> tagResults = await byTag;
			// Each half is already cut to Limit, so at most 2×Limit stations arrive here.
			// DistinctBy keeps the first of each id, so name results win. For example, with Limit
			// 20 and 5 shared ids, 35 remain before sorting, duplicate removal and the final
			// Take(20).
			return WithoutDuplicates(RadioGuide.Sort(nameResults.Concat(tagResults).DistinctBy(station => station.Id).ToList(), query.Sort))
				.Take(query.Limit)
				.ToList();
		}

		// Station counts for every tag Lucent offers a place for, in one request.
		public async Task<IReadOnlyDictionary<string, int>> GenreCountsAsync(CancellationToken cancel)
		{
			// Case-insensitive keys let a lookup of "Jazz" find the "jazz" entry.
			var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			List<DirectoryCount> tags = await GetAsync<List<DirectoryCount>>(
				"json/tags?order=stationcount&reverse=true&hidebroken=true&limit=2000", cancel);
			// The match is by substring, so "jazz" adds up "jazz", "smooth jazz" and similar tags
			// among the 2000 largest. A station carrying two such tags is counted twice, and a
			// genre with no match gets 0.
			foreach (Genre genre in Genres.All)
				counts[genre.Tag] = tags
					.Where(tag => tag.Name.Contains(genre.Tag, StringComparison.OrdinalIgnoreCase))
					.Sum(tag => tag.StationCount);
			return counts;
		}

		public async Task<IReadOnlyList<RadioCountry>> CountriesAsync(CancellationToken cancel)
		{
			List<DirectoryCountry> countries = await GetAsync<List<DirectoryCountry>>(
				"json/countries?order=stationcount&reverse=true&hidebroken=true", cancel);
			// Drops entries whose code isn't two characters long and countries with no stations.
			return countries
				.Where(country => country.Iso3166_1.Length == 2 && country.StationCount > 0)
				.Select(country => new RadioCountry(country.Iso3166_1.ToUpperInvariant(), country.Name, country.StationCount))
				.ToList();
		}

		// Reports a play to the directory, whose click counts tell what is popular.
		public async Task CountPlayAsync(RadioStation station)
		{
			// Only directory stations have an id the directory can count.
			if (!station.IsFromDirectory)
				return;
			try
			{
				// The method takes no caller token, so its own ten-second limit bounds the call.
				// The answer is read and discarded, and every error, including RadioProblem, is
				// swallowed.
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
				await GetAsync<JsonElement>(
					"json/url/" + Uri.EscapeDataString(station.Id),
					timeout.Token);
			}
			catch (Exception)
			{
				// A failed tally changes nothing the listener can see.
			}
		}

		private async Task<IReadOnlyList<RadioStation>> SearchOnceAsync(
			RadioQuery query,
			string? name,
			string? tag,
			CancellationToken cancel)
		{
			if (!query.VideoOnly)
				return await SearchCodecAsync(query, name, tag, null, cancel);

			// Video streams come in many codecs, but the directory answers one
			// codec at a time, so each is asked separately and the answers are
			// combined.
			IReadOnlyList<string> codecs = await VideoCodecsAsync(cancel);
			// All codec searches run at the same time. Each returns up to Limit stations, so with
			// twelve codecs up to 12×Limit are merged before the final cut.
			IReadOnlyList<RadioStation>[] found = await Task.WhenAll(
				codecs.Select(codec => SearchCodecAsync(query, name, tag, codec, cancel)));
			return WithoutDuplicates(RadioGuide.Sort(found
					.SelectMany(stations => stations)
					.DistinctBy(station => station.Id), query.Sort))
				.Take(query.Limit)
				.ToList();
		}

		private async Task<IReadOnlyList<string>> VideoCodecsAsync(CancellationToken cancel)
		{
			// The list is stored only after a successful fetch, so a failed fetch is retried on
			// the next video search.
			if (_videoCodecs != null)
				return _videoCodecs;

			// Only the most used codecs that carry video and hold stations are asked for.
			List<DirectoryCount> codecs = await GetAsync<List<DirectoryCount>>(
				"json/codecs?order=stationcount&reverse=true&hidebroken=true", cancel);
			// The answer is ordered by station count, descending, so Take(12) keeps the twelve
			// most used video codecs.
			_videoCodecs = codecs
				.Where(codec => codec.StationCount > 0 && RadioStation.IsVideoCodec(codec.Name))
				.Select(codec => codec.Name)
				.Take(12)
				.ToList();
			return _videoCodecs;
		}

		/// <summary>
		/// Maps the query sort to the directory's order field. Every order except Name is
		/// descending, and any other sort value falls back to click count.
		/// </summary>
		private async Task<IReadOnlyList<RadioStation>> SearchCodecAsync(
			RadioQuery query,
			string? name,
			string? tag,
			string? codec,
			CancellationToken cancel)
		{
			(string order, bool reverse) = query.Sort switch
			{
				RadioSort.Votes => ("votes", true),
				RadioSort.Trending => ("clicktrend", true),
				RadioSort.Name => ("name", false),
				RadioSort.Bitrate => ("bitrate", true),
				_ => ("clickcount", true)
			};
			// Asking for twice the limit, for example 50 for a limit of 25, leaves room for the
			// duplicates dropped below.
			var parameters = new List<string>
			{
				"hidebroken=true",
				"order=" + order,
				"reverse=" + (reverse ? "true" : "false"),
				// Extra answers leave room for the ones dropped as duplicates.
				$"limit={query.Limit * 2}"
			};
			if (codec != null)
				parameters.Add("codec=" + Uri.EscapeDataString(codec));
			if (!string.IsNullOrWhiteSpace(name))
				parameters.Add("name=" + Uri.EscapeDataString(name));
			if (!string.IsNullOrWhiteSpace(tag))
				parameters.Add("tag=" + Uri.EscapeDataString(tag));
			if (!string.IsNullOrWhiteSpace(query.CountryCode))
				parameters.Add("countrycode=" + Uri.EscapeDataString(query.CountryCode));
			// A minimum bitrate of zero or less adds no filter.
			if (query.MinBitrate > 0)
				parameters.Add("bitrateMin=" + query.MinBitrate.ToString(CultureInfo.InvariantCulture));

			List<DirectoryStation> stations = await GetAsync<List<DirectoryStation>>(
				"json/stations/search?" + string.Join("&", parameters), cancel);
			// Stations with neither a resolved nor a plain address are dropped before duplicate
			// removal.
			return WithoutDuplicates(stations.Select(ToStation)
					.Where(station => station.StreamUrl.Length > 0))
				.Take(query.Limit)
				.ToList();
		}

		// Keeps the first of the stations that share a stream, or a name,
		// codec and bitrate.
		public static IEnumerable<RadioStation> WithoutDuplicates(IEnumerable<RadioStation> stations)
		{
			var streams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var names = new HashSet<string>(StringComparer.Ordinal);
			foreach (RadioStation station in stations)
			{
				string stream = StreamKey(station.StreamUrl);
				// For example, "Jazz FM 128k" with codec " mp3 " at bitrate 128 gives the key
				// "jazzfm|MP3|128".
				string name = $"{NameKey(station.Name)}|{station.Codec.Trim().ToUpperInvariant()}|{station.Bitrate}";
				// The non-short-circuit & records both keys even when the first is a repeat. If
				// A(s1, n1) and B(s1, n2) arrive, B is dropped but n2 is kept, so a later C(s2,
				// n2) is dropped too.
				if (streams.Add(stream) & names.Add(name))
					yield return station;
			}
		}

		private static string StreamKey(string address)
		{
			// Text that doesn't parse as an absolute URI is compared as trimmed lowercase text.
			if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri))
				return address.Trim().ToLowerInvariant();
			return (uri.Authority + uri.AbsolutePath.TrimEnd('/') + uri.Query).ToLowerInvariant();
		}

		public static string NameKey(string name)
		{
			// "Smooth Jazz 128 kbps (MP3)" loses "128 kbps" and "mp3" to the pattern, then every
			// non-alphanumeric character, which leaves "smoothjazz".
			string key = new string(QualityInName.Replace(name.ToLowerInvariant(), " ").Where(char.IsLetterOrDigit).ToArray());
			// A name made only of markers, such as "128k", would leave an empty key. The fallback
			// keeps such names from all sharing one key.
			return key.Length > 0 ? key : name.Trim().ToLowerInvariant();
		}

		/// <summary>
		/// Prefers the resolved address over the listed one, turns a blank homepage or logo into
		/// null, and trims the text fields.
		/// </summary>
		private static RadioStation ToStation(DirectoryStation station)
		{
			return new RadioStation
			{
				Id = station.StationUuid,
				Name = station.Name.Trim(),
				StreamUrl = string.IsNullOrWhiteSpace(station.UrlResolved) ? station.Url.Trim() : station.UrlResolved.Trim(),
				Homepage = string.IsNullOrWhiteSpace(station.Homepage) ? null : station.Homepage.Trim(),
				Logo = string.IsNullOrWhiteSpace(station.Favicon) ? null : station.Favicon.Trim(),
				// Comma-separated tag lists have been seen to repeat a tag in
				// different cases, and the case is incidental.
				Tags = station.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.Select(tag => tag.ToLowerInvariant()).Distinct().ToList(),
				Country = station.Country.Trim(),
				CountryCode = station.CountryCode.Trim().ToUpperInvariant(),
				Codec = station.Codec.Trim(),
				Bitrate = station.Bitrate,
				Votes = station.Votes,
				Clicks = station.ClickCount,
				Trend = station.ClickTrend
			};
		}

		private async Task<T> GetAsync<T>(string path, CancellationToken cancel)
		{
			// The list is shared across calls that reorder it, so it is copied under its lock, and
			// each server is tried at most once here.
			List<string> servers = await ServersAsync(cancel);
			Exception? failure = null;
			List<string> candidates;
			lock (servers)
				candidates = servers.ToList();
			foreach (string server in candidates)
			{
				try
				{
					using var request = new HttpRequestMessage(HttpMethod.Get, $"https://{server}/{path}");
					request.Headers.UserAgent.ParseAdd(UserAgent);
					using HttpResponseMessage response = await _http.SendAsync(request, cancel);
					response.EnsureSuccessStatusCode();
					await using Stream content = await response.Content.ReadAsStreamAsync(cancel);
					// A JSON null body throws, which counts as a server failure, so the next
					// server is tried.
					return await JsonSerializer.DeserializeAsync<T>(content, JsonOptions, cancel)
						?? throw new InvalidDataException("The radio directory sent nothing back.");
				}
				catch (Exception ex) when (!(ex is OperationCanceledException) || !cancel.IsCancellationRequested)
				{
					// The filter lets only cancellations of the caller's token propagate. Other
					// cancellations, such as HttpClient timeouts, count as server failures.
					failure = ex;
					// One known server out of many often fails to resolve, so
					// giving up on the first exception would be wrong.
					lock (servers)
					{
						// Removing and re-adding moves the server to the end, so later calls try
						// it last. This loop iterates its own copy and is unaffected.
						servers.Remove(server);
						servers.Add(server);
					}
				}
			}
			// Reached only after every candidate failed. failure holds the last exception.
			throw new RadioProblem(
				"Lucent couldn't reach the radio directory. Check your internet connection and try again.",
				failure);
		}

		private async Task<List<string>> ServersAsync(CancellationToken cancel)
		{
			// The semaphore lets concurrent first calls build the list once. Cancelling while
			// waiting throws before the try, so nothing is released that wasn't taken.
			await _serverLock.WaitAsync(cancel);
			try
			{
				// Once built, even from the fallbacks, the list lasts as long as this instance.
				if (_servers != null)
					return _servers;
				var names = new List<string>();
				try
				{
					using var request = new HttpRequestMessage(HttpMethod.Get, "https://all.api.radio-browser.info/json/servers");
					request.Headers.UserAgent.ParseAdd(UserAgent);
					using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
					// Eight seconds or the caller's cancellation, whichever comes first.
					timeout.CancelAfter(TimeSpan.FromSeconds(8));
					using HttpResponseMessage response = await _http.SendAsync(request, timeout.Token);
					response.EnsureSuccessStatusCode();
					List<DirectoryServer>? listed = await JsonSerializer.DeserializeAsync<List<DirectoryServer>>(
						await response.Content.ReadAsStreamAsync(timeout.Token),
						JsonOptions,
						timeout.Token);
					// Only hosts under the directory's domain are kept for the URLs GetAsync
					// builds.
					names.AddRange((listed ?? new List<DirectoryServer>())
						.Select(server => server.Name)
						.Where(name => name.EndsWith(".radio-browser.info", StringComparison.OrdinalIgnoreCase)));
				}
				catch (Exception) when (!cancel.IsCancellationRequested)
				{
					// The list itself is unreachable, which is why the fallbacks exist.
				}
				// Also covers a reply that lists no matching hosts.
				if (names.Count == 0)
					names.AddRange(KnownServers);
				// Duplicates are removed, and the random order means different instances start
				// with different servers.
				_servers = names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(_ => Random.Shared.Next()).ToList();
				return _servers;
			}
			finally
			{
				// Released in finally, so a failed or cancelled build leaves _servers null and the
				// next call tries again.
				_serverLock.Release();
			}
		}

		public string UserAgent { get; }

		private readonly SemaphoreSlim _serverLock = new SemaphoreSlim(1, 1);
		private List<string>? _servers;
		private IReadOnlyList<string>? _videoCodecs;

		private static readonly string[] KnownServers =
		{
			"de1.api.radio-browser.info",
			"fi1.api.radio-browser.info",
			"de2.api.radio-browser.info"
		};

		/// <summary>
		/// Case-insensitive matching lets properties such as StationCount bind to their lowercase
		/// JSON names. Names with underscores need JsonPropertyName.
		/// </summary>
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true
		};

		// Bitrate and format markers that stations add to their names.
		private static readonly Regex QualityInName = new Regex(
			@"\b\d+\s*(k|kb|kbps|kbit|kbit/s)\b|\b(mp3|aac\+?|aacp|he-aac|kbps|stereo)(?![\w+])",
			RegexOptions.CultureInvariant);

		/// <summary>
		/// Empty-string defaults give ToStation text to trim and split when a field is absent from
		/// the JSON.
		/// </summary>
		private sealed class DirectoryStation
		{
			public string StationUuid { get; set; } = string.Empty;
			public string Name { get; set; } = string.Empty;
			public string Url { get; set; } = string.Empty;
			[JsonPropertyName("url_resolved")]
			public string UrlResolved { get; set; } = string.Empty;
			public string Homepage { get; set; } = string.Empty;
			public string Favicon { get; set; } = string.Empty;
			public string Tags { get; set; } = string.Empty;
			public string Country { get; set; } = string.Empty;
			public string CountryCode { get; set; } = string.Empty;
			public string Codec { get; set; } = string.Empty;
			public int Bitrate { get; set; }
			public int Votes { get; set; }
			public int ClickCount { get; set; }
			public int ClickTrend { get; set; }
		}

		/// <summary>
		/// Used for both the tag and the codec listings.
		/// </summary>
		private sealed class DirectoryCount
		{
			public string Name { get; set; } = string.Empty;
			public int StationCount { get; set; }
		}

		private sealed class DirectoryCountry
		{
			public string Name { get; set; } = string.Empty;
			[JsonPropertyName("iso_3166_1")]
			public string Iso3166_1 { get; set; } = string.Empty;
			public int StationCount { get; set; }
		}

		private sealed class DirectoryServer
		{
			public string Name { get; set; } = string.Empty;
		}
	}
}
