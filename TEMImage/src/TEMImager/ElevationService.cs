/*
 * Looks up ground elevations for latitude/longitude pairs through the Open-Elevation lookup API.
 * Results are cached per instance under coordinates rounded to six decimals. Uncached points go
 * out in one request, as GET or POST depending on length, and are merged back by key. On failure
 * the whole result becomes zeros flagged as not live, unless throwOnError asks for the error
 * instead. The line helpers feed model X/Y positions in and write returned heights back into
 * ZPosition and DepthElevation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TEMImager;

/// <summary>
/// Provides bulk elevation look‑ups using Open-Elevation with caching and a zero fallback.
/// </summary>
public class ElevationService
{
	// Base URL already has trailing slash so we can give the endpoint **without** a leading slash
	private static HttpClient CreateHttpClient() => new(new HttpClientHandler())
	{
		BaseAddress = new Uri("https://api.open-elevation.com/"),
		Timeout     = TimeSpan.FromSeconds(15)
	};

	/// <summary>
	/// One static client is shared by all instances and has a 15 s timeout.
	/// </summary>
	private static readonly HttpClient _httpClient = CreateHttpClient();

	/// <summary>
	/// Retrieves elevations (in metres) for a collection of <c>lat,lon</c> pairs.
	/// The <paramref name="throwOnError"/> flag makes the call surface HTTP errors to the caller.
	/// </summary>
	public async Task<(List<double> Elevations, bool Live)> GetElevationsAsync(
		IEnumerable<(double Latitude, double Longitude)> locations,
		bool throwOnError = false,
		CancellationToken ct = default)
	{
		// An empty input returns an empty list flagged live without any request.
		var list = locations.ToList();
		if (list.Count == 0)
			return (new(), true);

		// --- cached values first -------------------------------------------------
		var rest   = new List<(double Latitude, double Longitude)>();
		// NaN marks slots still waiting for a value after the cache pass.
		var elevations = new double[list.Count];

		for (int i = 0; i < list.Count; i++)
		{
			var key = Key(list[i]);
			if (_cache.TryGetValue(key, out var cached))
				elevations[i] = cached;
			else
			{
				elevations[i] = double.NaN;
				rest.Add(list[i]);
			}
		}

		// --- request the missing ones ------------------------------------------
		if (rest.Count > 0)
		{
			try
			{
				var sb = new StringBuilder();
				foreach (var (lat,lon) in rest)
				{
					// Points are joined as "lat,lon|lat,lon" with invariant formatting, so
					// decimals use a dot.
					if (sb.Length > 0) sb.Append('|');
					sb.AppendFormat(CultureInfo.InvariantCulture,"{0},{1}",lat,lon);
				}

				var locString = sb.ToString();

				HttpResponseMessage response;
				// Long location lists → use POST instead of a query string
				if (locString.Length < 1700)
				{
					var endpoint = "api/v1/lookup?locations=" + Uri.EscapeDataString(locString);
					response = await _httpClient.GetAsync(endpoint, ct);
				}
				else
				{
					var bodyJson = JsonSerializer.Serialize(new
					{
						locations = rest.Select(m => new { latitude = m.Latitude, longitude = m.Longitude }).ToList()
					}, _jsonOpts);
					var body = new StringContent(bodyJson, Encoding.UTF8, "application/json");
					response = await _httpClient.PostAsync("api/v1/lookup", body, ct);
				}

				if (!response.IsSuccessStatusCode)
				{
					if (throwOnError)
						response.EnsureSuccessStatusCode();
					// Any failure returns zeros for every point, cached hits included, with Live
					// false. With throwOnError, EnsureSuccessStatusCode throws instead.
					return (Enumerable.Repeat(0.0, list.Count).ToList(), false);
				}

				response.Content.Headers.ContentType ??= new MediaTypeHeaderValue("application/json");
				var json      = await response.Content.ReadAsStringAsync(ct);
				var payload   = JsonSerializer.Deserialize<LookupResponse>(json, _jsonOpts);
				if (payload?.results == null)
					return (Enumerable.Repeat(0.0, list.Count).ToList(), false);

				// store & merge back ------------------------------------------------
				foreach (var r in payload.results)
				{
					// Results are matched by re-keying the returned coordinates. A point whose
					// returned coordinates round to a different key stays NaN and later becomes 0.
					var key = Key((r.latitude, r.longitude));
					_cache[key] = r.elevation;
				}

				for(int i=0;i<list.Count;i++)
				{
					var key = Key(list[i]);
					if(_cache.TryGetValue(key,out var val))
						elevations[i]=val;
				}
			}
			catch (Exception) when (!throwOnError)
			{
				// Fallback zeros
				return (Enumerable.Repeat(0.0, list.Count).ToList(), false);
			}
		}

		// Apply any NaNs as zero
		for (int i = 0; i < elevations.Length; i++)
			if (double.IsNaN(elevations[i])) elevations[i] = 0;

		return (elevations.ToList(), true);
	}

	/// <summary>
	/// Throws on HTTP errors and offers no cancellation.
	/// </summary>
	public async Task<List<double>> GetElevationsAsync(IEnumerable<(double Latitude,double Longitude)> locations)
	{
		var (list,_) = await GetElevationsAsync(locations, throwOnError:true);
		return list;
	}

	/// <summary>
	/// XPosition and YPosition are passed as latitude and longitude in that order. With
	/// throwOnError, HTTP errors throw, so the message appears only when a response parses without
	/// results.
	/// </summary>
	public async Task<(List<double> Elevations, bool Live)> FetchElevationsForLineAsync(Line line,int inversionIndex,bool throwOnError=false, CancellationToken ct=default)
	{
		var locations = line.InversionList[inversionIndex].ModelList
							 .Select(m=> (m.XPosition,m.YPosition))
							 .ToList();
		var (elevList, live) = await GetElevationsAsync(locations, throwOnError, ct);
		if(!live && throwOnError)
			MessageBox.Show("Failed to fetch online DEM. Check your internet connection.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
		return (elevList, live);
	}

	/// <summary>
	/// Pairs models and elevations by index up to the shorter list. DepthElevation is ZPosition
	/// minus each depth: Z 120 with depths [0,10] gives [120,110].
	/// </summary>
	public void UpdateModelsWithElevations(Line line, int inversionIndex, List<double> elevations)
	{
		var models = line.InversionList[inversionIndex].ModelList;
		for(int i=0;i<models.Count && i<elevations.Count;i++)
		{
			models[i].ZPosition = elevations[i];
			models[i].DepthElevation = models[i].Depth.Select(d => models[i].ZPosition - d).ToList();
		}
	}

	/// <summary>
	/// The concurrent dictionary lets overlapping lookups on one instance read and write the cache.
	/// </summary>
	private readonly ConcurrentDictionary<string,double> _cache = new();
	/// <summary>
	/// Case-insensitive matching maps the service's JSON onto the lowercase properties below.
	/// </summary>
	private static readonly JsonSerializerOptions _jsonOpts = new()
	{
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	private class LookupResult { public double latitude {get;set;} public double longitude {get;set;} public double elevation {get;set;} }
	private class LookupResponse { public List<LookupResult>? results {get;set;} }

	/// <summary>
	/// Rounds both coordinates to six decimals: (45.1234567, -73.5) becomes "45.123457,-73.500000".
	/// </summary>
	private static string Key((double,double) tup) => tup.Item1.ToString("F6",CultureInfo.InvariantCulture)+","+tup.Item2.ToString("F6",CultureInfo.InvariantCulture);
}
