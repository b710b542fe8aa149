/*
 * Loads every configured manifest concurrently and merges the successes into one game library. For
 * each address, LoadAsync tries the website for each language candidate, then the stored copies,
 * then the bundled one. All three paths parse through GameManifestReader and finish in
 * ToResultAsync, which fetches the image and builds the game. A failure becomes a
 * ManifestLoadResult marked unreachable or invalid rather than an exception, and GetGamesAsync
 * uses that mark to tell an outage from a library that is simply empty. Only bytes that parsed are
 * written to the cache.
 */
using System.IO;
using System.Net.Http;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>
/// Builds the game library from the game manifests the site publishes.
///
/// For each manifest, in order: every language candidate address on the
/// website; then a copy this launcher earlier downloaded and stored, for each
/// candidate; then the copy that ships with the build. Manifests are
/// independent: one that cannot be loaded is left out of the library, the
/// others still appear. A game listed by several manifests is kept once.
///
/// Every manifest is verified in full before any of it is used.
/// </summary>
public sealed class WebGameCatalog : IGameCatalog
{
	private const int ManifestMaximumBytes = 256 * 1024;

	private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);

	private readonly HttpClient _http;
	private readonly IReadOnlyList<Uri> _manifests;
	private readonly ImageCache _images;
	private readonly ManifestCache _cache;
	private readonly BundledManifests _bundled;
	private readonly ILauncherLog _log;
	private readonly Func<System.Globalization.CultureInfo> _culture;

	public WebGameCatalog(
		HttpClient http,
		IReadOnlyList<Uri> manifests,
		ImageCache images,
		ManifestCache cache,
		BundledManifests bundled,
		ILauncherLog log,
		Func<System.Globalization.CultureInfo> culture)
	{
		ArgumentNullException.ThrowIfNull(http);
		ArgumentNullException.ThrowIfNull(manifests);
		ArgumentNullException.ThrowIfNull(images);
		ArgumentNullException.ThrowIfNull(cache);
		ArgumentNullException.ThrowIfNull(bundled);
		ArgumentNullException.ThrowIfNull(log);
		ArgumentNullException.ThrowIfNull(culture);

		_http = http;
		// A copy, so later changes to the caller's list do not alter which manifests are read.
		_manifests = manifests.ToList();
		_images = images;
		_cache = cache;
		_bundled = bundled;
		_log = log;
		_culture = culture;
	}

	public async Task<GameCatalogResult> GetGamesAsync(CancellationToken cancellationToken)
	{
		// Read once, so every manifest of this read uses the same language.
		System.Globalization.CultureInfo culture = _culture();

		// Task.WhenAll keeps the input order whatever order the loads finish in, so "the first"
		// below means the first in the configured list.
		ManifestLoadResult[] results = await Task.WhenAll(
			_manifests.Select(uri => LoadAsync(uri, culture, cancellationToken)));

		List<ManifestLoadResult> loaded = [];
		HashSet<string> seen = [];
		foreach (ManifestLoadResult result in results.Where(r => r.Game is not null))
		{
			if (!seen.Add(result.Id))
			{
				_log.Warning($"Game '{result.Id}' is listed by more than one manifest; kept the first.");
				continue;
			}

			loaded.Add(result);
		}

		// Nothing loaded and at least one site did not answer: report an
		// outage rather than an empty library.
		if (loaded.Count == 0 && results.Any(r => r.IsUnreachable))
		{
			// Reached only when nothing loaded and some load ended unreachable; if every failure
			// was invalid, the method returns an empty library instead.
			throw new GameCatalogUnavailableException("No game manifest could be loaded.");
		}

		// Min over nullable values returns null for an empty sequence, so a library with no cached
		// copy reports null rather than throwing.
		return new GameCatalogResult(
			loaded.Select(r => r.Game!).ToList(),
			hasBundledGames: loaded.Any(r => r.Source.IsBundled),
			// The oldest stored copy in use; null where no cached copy was used.
			oldestCachedAt: loaded
				.Select(r => r.Source.CachedAt)
				.Where(t => t is not null)
				.Min());
	}

	private async Task<ManifestLoadResult> LoadAsync(Uri uri, System.Globalization.CultureInfo culture, CancellationToken cancellationToken)
	{
		// Checked before any request, so a plain http address is not fetched, cached or looked up
		// in the bundle.
		if (uri.Scheme != Uri.UriSchemeHttps)
		{
			return Skip(uri, "not an https URL", ManifestLoadResult.Invalid);
		}

		IReadOnlyList<Uri> candidates = ManifestLanguage.Candidates(uri, culture);

		// The website first, for every candidate.
		ManifestLoadResult? web = null;
		// web keeps the failure of the last candidate tried, so that candidate decides whether a
		// manifest with no fallback counts as unreachable or invalid.
		foreach (Uri candidate in candidates)
		{
			web = await LoadFromWebAsync(candidate, cancellationToken);
			if (web.Game is not null)
			{
				return web;
			}
		}

		// Then this launcher's last earlier copy of it.
		foreach (Uri candidate in candidates)
		{
			// The first candidate with a readable stored copy wins, even when a later candidate
			// has a newer copy.
			ManifestLoadResult? cached = await LoadCachedAsync(candidate, cancellationToken);
			if (cached is not null)
			{
				return cached;
			}
		}

		// The bundled copy is looked up by the configured address, not by a language candidate.
		return await LoadBundledAsync(uri, cancellationToken) ?? web!;
	}

	private async Task<ManifestLoadResult> LoadFromWebAsync(Uri uri, CancellationToken cancellationToken)
	{
		// A hang is bounded separately, so a dead site is skipped at the same
		// pace as one that refuses. Only this bound converts a timeout into a
		// skip - the caller's own cancellation still propagates.
		byte[] content;
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// The 15-second bound covers the download only; the image fetch in ToResultAsync runs on
		// the caller's token.
		timeout.CancelAfter(ManifestTimeout);
		try
		{
			content = await DownloadAsync(uri, timeout.Token);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			// The filter tells the two cancellations apart: when the caller cancelled, the
			// exception is rethrown instead of being turned into a skip.
			return Skip(uri, "timed out", ManifestLoadResult.Unreachable);
		}
		catch (Exception ex) when (ex is HttpRequestException or IOException)
		{
			return Skip(uri, ex.Message, ManifestLoadResult.Unreachable);
		}
		catch (InvalidDataException ex)
		{
			// An InvalidDataException from the download helpers marks the manifest invalid, not
			// unreachable, so it does not count towards an outage.
			return Skip(uri, ex.Message, ManifestLoadResult.Invalid);
		}

		GameManifest manifest;
		try
		{
			manifest = GameManifestReader.Read(content);
		}
		catch (InvalidDataException ex)
		{
			return Skip(uri, ex.Message, ManifestLoadResult.Invalid);
		}

		// Runs only after GameManifestReader accepted the bytes, so a stored copy has passed the
		// same checks once.
		StoreInCache(uri, content);
		_log.Info($"Game manifest {uri} loaded from the website.");
		return await ToResultAsync(manifest, ManifestSource.Web, cancellationToken);
	}

	/// <summary>
	/// The copy this launcher earlier stored for <paramref name="uri"/>.
	/// Read and verified as a whole before anything is returned, exactly like
	/// the web answer: a file that has gone bad is skipped.
	/// </summary>
	private async Task<ManifestLoadResult?> LoadCachedAsync(Uri uri, CancellationToken cancellationToken)
	{
		CachedManifest? cached;
		GameManifest manifest;
		try
		{
			// A lookup or read error, like a parse error, yields null, so the next candidate or
			// the bundle is tried.
			cached = _cache.Find(uri);
			if (cached is null)
			{
				return null;
			}

			manifest = GameManifestReader.Read(cached.Json);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			_log.Warning($"Cached copy of game manifest {uri} ignored: {ex.Message}");
			return null;
		}

		_log.Info($"Game manifest {uri}: using the cached copy from {cached.StoredAt:O}.");
		return await ToResultAsync(manifest, ManifestSource.Cache(cached.StoredAt), cancellationToken);
	}

	private async Task<ManifestLoadResult?> LoadBundledAsync(Uri uri, CancellationToken cancellationToken)
	{
		// Only the parse step below is guarded; an exception from this lookup reaches the caller.
		byte[]? content = _bundled.Find(uri);
		if (content is null)
		{
			return null;
		}

		GameManifest manifest;
		try
		{
			manifest = GameManifestReader.Read(content);
		}
		catch (InvalidDataException ex)
		{
			_log.Warning($"Bundled copy of game manifest {uri} ignored: {ex.Message}");
			return null;
		}

		_log.Info($"Game manifest {uri}: using the copy bundled with the launcher.");
		return await ToResultAsync(manifest, ManifestSource.Bundled, cancellationToken);
	}

	private void StoreInCache(Uri uri, byte[] json)
	{
		try
		{
			_cache.Store(uri, json);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			// A cache that cannot be written does not stop the library loading.
			_log.Warning($"Game manifest {uri} not cached: {ex.Message}");
		}
	}

	private async Task<ManifestLoadResult> ToResultAsync(GameManifest manifest, ManifestSource source, CancellationToken cancellationToken)
	{
		// A missing image is not a broken game: the row keeps its placeholder.
		string? localImage = manifest.ImageUri is null
			? null
			: await _images.GetAsync(manifest.ImageUri, cancellationToken);

		return ManifestLoadResult.Loaded(manifest.Id, manifest.ToGame(localImage), source);
	}

	private async Task<byte[]> DownloadAsync(Uri uri, CancellationToken cancellationToken)
	{
		using HttpRequestMessage request = LauncherHttp.CreateGet(uri, MediaTypeNames.Application.Json);
		using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		// ResponseHeadersRead above returns as soon as the headers arrive, so the body is not
		// buffered before ReadLimitedAsync applies the 256 KiB (262,144 byte) cap.
		LauncherHttp.EnsureSuccessOverHttps(response);

		return await LauncherHttp.ReadLimitedAsync(response.Content, ManifestMaximumBytes, cancellationToken);
	}

	private ManifestLoadResult Skip(Uri uri, string reason, ManifestLoadResult result)
	{
		// The result passed in carries the kind of failure; Skip only logs it.
		_log.Warning($"Game manifest {uri} skipped: {reason}");
		return result;
	}
}
