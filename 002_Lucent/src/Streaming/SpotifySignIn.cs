using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lucent.Streaming;

/// <summary>Connecting a Spotify account: the OAuth authorization-code flow with PKCE. Lucent has no
/// server to hide a client secret on, so it signs in as a public client (Authorization Code with PKCE,
/// Spotify's web docs).</summary>
public static class SpotifySignIn
{
    /// <summary>Where Spotify redirects <em>to</em>, after consent, to report the authorization code.</summary>
    public const int Port = 43821;
    /// <summary>
    /// Must match the redirect URI registered for the Spotify app and the port the listener binds;
    /// the token request repeats it, and Spotify rejects a mismatch.
    /// </summary>
    public const string RedirectUri = "http://127.0.0.1:43821/callback";

    private const string Scopes = "user-read-playback-state user-modify-playback-state user-read-currently-playing "
        + "playlist-read-private playlist-read-collaborative user-library-read playlist-modify-private "
        + "playlist-modify-public user-library-modify";
    private const string AuthorizeUrl = "https://accounts.spotify.com/authorize";
    internal const string TokenUrl = "https://accounts.spotify.com/api/token";

    /// <summary>Nothing interactive should wait on the browser much longer than this.</summary>
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(5);

    /// <summary>The public client id of the Lucent Spotify app.</summary>
    public static string? ClientId {
        get {
            // Whitespace counts as unset, and a set value is trimmed.
            var fromEnvironment = Environment.GetEnvironmentVariable("LUCENT_SPOTIFY_CLIENT_ID");
            // The environment variable wins over the value baked into the assembly metadata.
            if (!string.IsNullOrWhiteSpace(fromEnvironment)) return fromEnvironment.Trim();
            var baked = typeof(SpotifySignIn).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "SpotifyClientId")?.Value;
            return string.IsNullOrWhiteSpace(baked) ? null : baked.Trim();
        }
    }

    /// <summary>Opens Spotify's sign-in page in a browser (via <paramref name="openBrowser"/>), waits for
    /// the consent redirect on a loopback port, and redeems the code. Returns the refresh token to store:
    /// a desktop app must never persist the client secret (Spotify, Authorization Code with PKCE).</summary>
    public static async Task<string> SignInAsync(HttpClient http, Action<string> openBrowser, CancellationToken cancel)
    {
        var clientId = ClientId
            ?? throw new RemoteProblem("This copy of Lucent wasn't built with a Spotify app to sign in with.");

        // 64 random bytes give an 86-character base64url verifier, inside PKCE's 43..128 limit;
        // only its hash leaves in the browser URL.
        var verifier = RandomText(64);
        // The state ties the redirect to this sign-in, so a stale or foreign callback is turned
        // away.
        var state = RandomText(16);
        // S256 challenge: base64url of SHA-256 over the verifier's ASCII, which Spotify recomputes
        // from the verifier sent later.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        // The listener starts before the browser opens, so the redirect can't arrive before
        // anything is listening.
        TcpListener listener;
        try {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
        } catch (SocketException exception) {
            throw new RemoteProblem($"Lucent couldn't wait for Spotify's answer: something else on this computer is using port {Port}.", exception);
        }

        try {
            openBrowser($"{AuthorizeUrl}?client_id={Uri.EscapeDataString(clientId)}&response_type=code"
                + $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}&code_challenge_method=S256&code_challenge={challenge}"
                + $"&state={state}&scope={Uri.EscapeDataString(Scopes)}");

            // The linked source adds the five-minute limit without touching the caller's token, so
            // the catch below can tell a timeout from a caller cancel.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(GiveUpAfter);
            var code = await WaitForCodeAsync(listener, state, timeout.Token);

            // The code exchange uses only the caller's token, not the timeout, so a slow token
            // reply isn't cut off at five minutes.
            var tokens = await PostTokenAsync(http, new Dictionary<string, string> {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = RedirectUri,
                ["client_id"] = clientId,
                ["code_verifier"] = verifier,
            }, cancel);
            return tokens.RefreshToken
                ?? throw new RemoteProblem("Spotify signed in but didn't say how to stay signed in. Try again.");
        } catch (OperationCanceledException) when (!cancel.IsCancellationRequested) {
            throw new RemoteProblem("Spotify's sign-in page didn't answer in time. Try again.");
        } finally {
            // Always frees the port, whether sign-in succeeds, fails or is cancelled.
            listener.Stop();
        }
    }

    /// <summary>Exchanges a code or a refresh token for usable tokens. No client secret: the caller
    /// built an app for this, and the public client id is the whole identity.</summary>
    internal static async Task<Tokens> PostTokenAsync(HttpClient http, Dictionary<string, string> form, CancellationToken cancel)
    {
        using var response = await http.PostAsync(TokenUrl, new FormUrlEncodedContent(form), cancel);
        var body = await response.Content.ReadAsStringAsync(cancel);
        if (!response.IsSuccessStatusCode) {
            // invalid_grant on a refresh means the user revoked Lucent in their Spotify account.
            throw new RemoteProblem(body.Contains("invalid_grant", StringComparison.Ordinal)
                ? "Spotify signed Lucent out. Sign in again from the Add music menu."
                : $"Spotify wouldn't sign Lucent in ({(int)response.StatusCode}).");
        }
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        return new Tokens(
            AccessToken: root.GetProperty("access_token").GetString() ?? string.Empty,
            // A little early, so a request never starts with a token about to die.
            ExpiresAt: DateTime.UtcNow.AddSeconds((root.TryGetProperty("expires_in", out var seconds) ? seconds.GetInt32() : 3600) - 60),
            RefreshToken: root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null,
            Scope: root.TryGetProperty("scope", out var scope) ? scope.GetString() : null);
    }

    /// <summary>Accepts the loopback redirect and hands its code back. A browser prefetching the page, or
    /// anything else reaching the port, is answered and ignored rather than treated as the consent.</summary>
    private static async Task<string> WaitForCodeAsync(TcpListener listener, string state, CancellationToken cancel)
    {
        while (true) {
            using var client = await listener.AcceptTcpClientAsync(cancel);
            var stream = client.GetStream();
            try {
                var target = await ReadRequestTargetAsync(stream, cancel);
                // Anything not a GET to /callback gets a 404 and the loop keeps waiting.
                if (target is null || !target.StartsWith("/callback", StringComparison.Ordinal)) {
                    await AnswerAsync(stream, "404 Not Found", "Not found.", cancel);
                    continue;
                }
                var query = ParseQuery(target);
                // A missing or wrong state is answered and skipped rather than failing the whole
                // sign-in.
                if (!query.TryGetValue("state", out var returned) || returned != state) {
                    await AnswerAsync(stream, "400 Bad Request", "This sign-in link has expired. Go back to Lucent and try again.", cancel);
                    continue;
                }
                // The state was already checked, so only this sign-in's own denial ends the wait
                // with an error.
                if (query.TryGetValue("error", out var error)) {
                    await AnswerAsync(stream, "200 OK", "Lucent wasn't given access to Spotify. You can close this tab.", cancel);
                    throw new RemoteProblem(error == "access_denied" ? "Spotify sign-in was cancelled." : $"Spotify sign-in didn't work ({error}).");
                }
                // An empty code is treated like a missing one.
                if (!query.TryGetValue("code", out var code) || code.Length == 0) {
                    await AnswerAsync(stream, "400 Bad Request", "Spotify's answer was missing something. Go back to Lucent and try again.", cancel);
                    continue;
                }
                await AnswerAsync(stream, "200 OK", "Lucent is signed in to Spotify. You can close this tab and go back to Lucent.", cancel);
                return code;
            } finally {
                if (stream is not null) await stream.DisposeAsync();
            }
        }
    }

    /// <summary>The target of one HTTP GET request, read from at most its first 8 KB; null for anything
    /// else.</summary>
    private static async Task<string?> ReadRequestTargetAsync(Stream stream, CancellationToken cancel)
    {
        var buffer = new byte[8192];
        var length = 0;
        // Stops at the first CRLF, at end of stream, or when 8 KB is full; only the request line
        // is needed.
        while (length < buffer.Length) {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancel);
            if (read == 0) break;
            length += read;
            // Decodes the whole buffer again on each read; fine for one short request line.
            if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n", StringComparison.Ordinal)) break;
        }
        var firstLine = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n")[0];
        var parts = firstLine.Split(' ');
        // The method must be exactly "GET"; the target is the second space-separated field.
        return parts.Length >= 2 && parts[0] == "GET" ? parts[1] : null;
    }

    /// <summary>A small page for the browser tab, with <paramref name="message"/> HTML-encoded.</summary>
    private static async Task AnswerAsync(Stream stream, string status, string message, CancellationToken cancel)
    {
        const string pageStyle = "font-family:system-ui,sans-serif;background:#111;color:#eee;display:grid;place-items:center;height:90vh";
        var body = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>Lucent</title>"
            + $"<body style=\"{pageStyle}\"><p style=\"font-size:18px\">{WebUtility.HtmlEncode(message)}</p></body>");
        // Connection: close with an exact Content-Length lets the browser finish the page when the
        // socket closes.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancel);
        await stream.WriteAsync(body, cancel);
    }

    internal static Dictionary<string, string> ParseQuery(string target)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var questionMark = target.IndexOf('?');
        if (questionMark < 0) return result;
        // Empty pairs from doubled or trailing '&' are dropped; a repeated name keeps its last
        // value.
        foreach (var pair in target[(questionMark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var separator = pair.IndexOf('=');
            // '+' becomes a space before unescaping, so an encoded "%2B" still ends up as '+'.
            var name = Uri.UnescapeDataString((separator < 0 ? pair : pair[..separator]).Replace('+', ' '));
            var value = separator < 0 ? string.Empty : Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' '));
            result[name] = value;
        }
        return result;
    }

    private static string RandomText(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// Base64url without padding, as PKCE requires for the challenge.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>One access token and when it stops being usable.</summary>
    internal sealed record Tokens(string AccessToken, DateTime ExpiresAt, string? RefreshToken, string? Scope = null);
}
