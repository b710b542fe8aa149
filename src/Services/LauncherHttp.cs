/*
 * The request conventions every client of the launcher shares: its User-Agent, the download
 * worker's bearer and provider headers, a GET that names what it accepts, success only over
 * https, and bodies read against a byte ceiling.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;

namespace GaltaNix.Client.Services;

/// <summary>Shared HTTP helpers of the launcher's clients.</summary>
public static class LauncherHttp
{
    /// <summary>The launcher's product token, with its version.</summary>
    public static ProductInfoHeaderValue UserAgent { get; } = new("GaltaNix",
        (Assembly.GetEntryAssembly() ?? typeof(LauncherHttp).Assembly).GetName().Version?.ToString() ?? "0.0");

    /// <summary>A GET for the address that accepts the media type given.</summary>
    public static HttpRequestMessage CreateGet(Uri uri, string accept)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.Add(UserAgent);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
        return request;
    }

    /// <summary>
    /// Adds what every call to the download worker carries: the account's bearer token, its
    /// provider in X-SOLDERO-Provider, the launcher's User-Agent and an Accept for JSON.
    /// </summary>
    public static void AddWorkerHeaders(HttpRequestMessage request, AccessCredential credential)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(credential);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.Token);
        request.Headers.Add("X-SOLDERO-Provider", credential.Provider.Key);
        request.Headers.UserAgent.Add(UserAgent);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Throws HttpRequestException for an error status and InvalidDataException when the answer,
    /// after any redirect, did not come over https.
    /// </summary>
    public static void EnsureSuccessOverHttps(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        response.EnsureSuccessStatusCode();
        if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("the answer did not come over https");
        }
    }

    /// <summary>Reads the body; throws InvalidDataException when it is larger than the ceiling.</summary>
    public static async Task<byte[]> ReadLimitedAsync(HttpContent content, int maxBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (content.Headers.ContentLength > maxBytes)
        {
            throw new InvalidDataException($"the answer is larger than {maxBytes} bytes");
        }
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            if (buffer.Length + read > maxBytes)
            {
                throw new InvalidDataException($"the answer is larger than {maxBytes} bytes");
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
