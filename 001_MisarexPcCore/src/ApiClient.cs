/*
 * Sends JSON POST requests to an app API on a configurable server and hands back each reply as an
 * ApiRes instead of throwing. Each public call builds its own JSON body and goes through
 * PostAsync, which adds the User-Agent, Accept and optional bearer token headers, sends the
 * request and tries to parse the reply as JSON. Pairing is the only call sent without a token.
 * ApiRes wraps the status code and the parsed JSON with small readers, and PairError reduces a
 * pairing reply to a fixed failure label.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Misarex.Pc.Core;

/// <summary>HTTP 응답 하나. Code 0 = 통신 실패(아직 못 보냄), 그 외는 HTTP 상태 코드.</summary>
public sealed class ApiRes
{
    public int Code { get; init; }
    public JsonNode? Json { get; init; }

    /// <summary>
    /// Any 2xx status counts as success: 204 gives true, while 199 and 300 give false.
    /// </summary>
    public bool Ok => Code is >= 200 and < 300;
    public bool Network => Code == 0;

    /// <summary>
    /// Yields "" when there is no parsed JSON or no "error" field.
    /// </summary>
    public string Error => Json?["error"]?.GetValue<string>() ?? "";

    public string Str(string k) => Json?[k]?.GetValue<string>() ?? "";
    /// <summary>
    /// Returns null when the key is missing, holds an object or array, or cannot be read as a long.
    /// </summary>
    public long? Long(string k) => Json?[k] is JsonValue v && v.TryGetValue<long>(out var l) ? l : null;
}

public sealed class ApiClient
{
    public const string DefaultServer = "https://server.example";
    public const string ApiBase = "/paybay/api/app/";

    private readonly HttpClient _http;
    private readonly string _server;
    private readonly string _userAgent;

    public ApiClient(HttpClient http, string? server = null, string? appVersion = null)
    {
        _http = http;
        _server = string.IsNullOrWhiteSpace(server) ? DefaultServer : server.TrimEnd('/');
        // A null version is sent as "0", giving "Misarex-PC/0 (Windows)".
        _userAgent = "Misarex-PC/" + (appVersion ?? "0") + " (Windows)";
    }

    public string Server => _server;

    /// <summary>
    /// No token is passed, so the request carries no Authorization header, and "kind" is always
    /// "pc".
    /// </summary>
    public Task<ApiRes> PairAsync(string code, string deviceName, string appVersion, CancellationToken ct = default)
        => PostAsync("pair", null, new JsonObject
        {
            ["code"] = code, ["deviceName"] = deviceName, ["appVersion"] = appVersion, ["kind"] = "pc",
        }, ct);

    public Task<ApiRes> HeartbeatAsync(string token, bool listenerOn, IEnumerable<string> packages,
        string appVersion, CancellationToken ct = default)
    {
        // Packages are copied in enumeration order, and an empty sequence is sent as [].
        var pkgs = new JsonArray();
        foreach (var p in packages) pkgs.Add(p);
        return PostAsync("heartbeat", token, new JsonObject
        {
            ["listenerOn"] = listenerOn, ["packages"] = pkgs, ["appVersion"] = appVersion,
        }, ct);
    }

    public Task<ApiRes> NotifyAsync(string token, NotifyItem item, CancellationToken ct = default)
        => PostAsync("notify", token, new JsonObject
        {
            ["id"] = item.Id, ["pkg"] = item.Pkg, ["app"] = item.App,
            ["title"] = item.Title, ["text"] = item.Text, ["postedAt"] = item.PostedAt,
        }, ct);

    /// <summary>
    /// Test and unpair send an empty JSON object as the body.
    /// </summary>
    public Task<ApiRes> TestAsync(string token, CancellationToken ct = default)
        => PostAsync("test", token, new JsonObject(), ct);

    public Task<ApiRes> UnpairAsync(string token, CancellationToken ct = default)
        => PostAsync("unpair", token, new JsonObject(), ct);

    public Task<ApiRes> SampleAsync(string token, string pkg, string title, string text, CancellationToken ct = default)
        => PostAsync("sample", token, new JsonObject { ["pkg"] = pkg, ["title"] = title, ["text"] = text }, ct);

    /// <summary>통신 실패는 예외 대신 Code 0. 취소는 호출자에게 그대로 던진다.</summary>
    private async Task<ApiRes> PostAsync(string path, string? token, JsonObject body, CancellationToken ct)
    {
        // Every exception except the caller's cancellation becomes Code 0, including the client's
        // timeout and one thrown while reading the body.
        try
        {
            // The URL is server + ApiBase + path, for example DefaultServer + "/paybay/api/app/" +
            // "heartbeat".
            using var req = new HttpRequestMessage(HttpMethod.Post, _server + ApiBase + path)
            {
                Content = JsonContent.Create(body),
            };
            // TryAddWithoutValidation stores the header text as given, without the header parser
            // accepting or rejecting it.
            req.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            // A null or empty token leaves the Authorization header out.
            if (!string.IsNullOrEmpty(token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? json = null;
            // An empty or non-JSON body leaves Json null, but the status still comes back; an HTML
            // 502 page gives Code 502 with Json null.
            if (text.Length > 0) { try { json = JsonNode.Parse(text); } catch { /* JSON 아님 */ } }
            // Statuses outside 2xx come back as ordinary results, and callers check Ok or Code.
            return new ApiRes { Code = (int)res.StatusCode, Json = json };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (HttpRequestException) { return new ApiRes { Code = 0 }; }
        catch (Exception) { return new ApiRes { Code = 0 }; }
    }

    /// <summary>페어링 실패 분류.</summary>
    public static string PairError(ApiRes r)
        => r.Network ? "network"
         : r.Code == 410 ? "expired"
         : r.Code == 429 ? "rate_limited"
         : r.Code == 400 ? "bad_code"
         : r.Ok ? "server"
         : r.Error is "bad_code" or "expired" or "rate_limited" ? r.Error : "server";
}
