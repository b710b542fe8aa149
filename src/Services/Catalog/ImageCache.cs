/*
 * Keeps the games' images on disk. Each https image address is downloaded once into the cache
 * folder, under the SHA-256 of the address plus an image extension taken from it, and later reads
 * find the file there. The body is read against a size cap and written through a temporary file
 * that is then moved into place, so a half-written image never carries the final name. Every
 * failure except the caller's cancellation gives null: a game without its image is still a game.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>
/// Downloads game images once and hands out their cached file names, relative to the cache
/// folder.
/// </summary>
public sealed class ImageCache
{
	/// <summary>Far above any game image; a larger body is not one.</summary>
	private const int MaxImageBytes = 4 * 1024 * 1024;

	/// <summary>Extensions kept as they are; any other address gets <see cref="OtherExtension"/>.</summary>
	private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"];

	private const string OtherExtension = ".img";

	private readonly HttpClient _http;
	private readonly string _directory;
	private readonly ILauncherLog _log;

	public ImageCache(HttpClient http, string directory, ILauncherLog log)
	{
		ArgumentNullException.ThrowIfNull(http);
		ArgumentException.ThrowIfNullOrWhiteSpace(directory);
		ArgumentNullException.ThrowIfNull(log);

		_http = http;
		_directory = directory;
		_log = log;
	}

	/// <summary>The launcher's image folder, under the user's local application data.</summary>
	public static string DefaultDirectory { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaltaNix", "images");

	/// <summary>
	/// The cached image's file name relative to the cache folder, downloading it first when it is
	/// not there yet; null when it could not be had. Only the caller's cancellation throws.
	/// </summary>
	public async Task<string?> GetAsync(Uri imageUri, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(imageUri);
		string name = FileNameFor(imageUri);
		string path = Path.Combine(_directory, name);
		try
		{
			if (File.Exists(path))
			{
				return name;
			}

			using HttpRequestMessage request = LauncherHttp.CreateGet(imageUri, "image/*");
			using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
			LauncherHttp.EnsureSuccessOverHttps(response);
			byte[] content = await LauncherHttp.ReadLimitedAsync(response.Content, MaxImageBytes, cancellationToken);

			Directory.CreateDirectory(_directory);
			// A name of its own per download, so two loads of the same image do not write one file.
			string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
			try
			{
				await File.WriteAllBytesAsync(temporary, content, cancellationToken);
				File.Move(temporary, path, overwrite: true);
			}
			finally
			{
				// Nothing is left there after the move; after a failure the partial file goes.
				File.Delete(temporary);
			}

			return name;
		}
		catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or NotSupportedException
			|| ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
		{
			// IOException covers the InvalidDataException of a body over the cap or a non-https answer.
			_log.Warning($"Game image {imageUri} not cached: {ex.GetType().Name} {ex.Message}");
			return null;
		}
	}

	/// <summary>For example "3f…9a.png": the address's SHA-256 in lowercase hex and its image extension.</summary>
	private static string FileNameFor(Uri imageUri)
	{
		string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(imageUri.AbsoluteUri)));
		string extension = Path.GetExtension(imageUri.AbsolutePath).ToLowerInvariant();
		return hash + (ImageExtensions.Contains(extension) ? extension : OtherExtension);
	}
}
