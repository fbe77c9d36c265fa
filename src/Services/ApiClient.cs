/*
 * Calls the panel's player_api.php with the session's credentials in the query string and maps the
 * JSON replies onto the model types. Every request goes through ApiUrl and one shared HttpClient,
 * so an error status, a timeout or unreadable JSON reaches the caller as an exception, while a
 * refused login or a channel without EPG entries comes back as null. LoginAsync builds the Session
 * that every other call and the stream URL builders reuse.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CalmeLio.Models;

namespace CalmeLio.Services;

/// <summary>Cliente del <c>player_api.php</c> del panel IPTV. Una petición fallida lanza su excepción.</summary>
public class ApiClient
{
    /// <summary>
    /// Shared by every instance; a request still running after 20 seconds is cancelled and throws
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // Los paneles mandan muchos números como texto ("num": "3", "stream_id": "101").
    private static readonly JsonSerializerOptions Json = new() { NumberHandling = JsonNumberHandling.AllowReadingFromString };

    private static string ApiUrl(string server, string user, string password, string? action = null)
        => $"{server.TrimEnd('/')}/player_api.php?username={Uri.EscapeDataString(user)}&password={Uri.EscapeDataString(password)}"
           + (action is null ? "" : "&action=" + action);

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status.
    /// </summary>
    private static async Task<T?> GetAsync<T>(Session s, string? action)
        => await Http.GetFromJsonAsync<T>(ApiUrl(s.Server, s.User, s.Password, action), Json);

    /// <summary>
    /// A JSON null reply becomes an empty list, so callers never receive null.
    /// </summary>
    private static async Task<List<T>> GetListAsync<T>(Session s, string action)
        => await GetAsync<List<T>>(s, action) ?? new();

    /// <summary>Inicia sesión en el panel. Null si rechaza las credenciales (<c>user_info.auth</c> distinto de 1).</summary>
    public async Task<(Session Session, Branding Branding)?> LoginAsync(string server, string user, string password)
    {
        var reply = await Http.GetFromJsonAsync<JsonObject>(ApiUrl(server, user, password), Json);
        // Without an action the panel answers with the account block; a null reply or an auth
        // other than 1 makes the whole login null.
        if (reply?["user_info"].Deserialize<UserInfo>(Json)?.Auth != 1) return null;

        // The server is stored without a trailing slash so the stream URL builders can join it
        // with "/".
        var session = new Session { Server = server.TrimEnd('/'), User = user, Password = password };
        // A missing server_info or server_name leaves the name null, and Branding then falls back
        // to "CalmeLio".
        return (session, new Branding(reply["server_info"]?["server_name"]?.GetValue<string>()));
    }

    public async Task<UserInfo?> GetUserInfoAsync(Session s)
        => (await GetAsync<JsonObject>(s, null))?["user_info"].Deserialize<UserInfo>(Json);

    public Task<List<LiveCategory>> GetLiveCategoriesAsync(Session s) => GetListAsync<LiveCategory>(s, "get_live_categories");
    public Task<List<LiveStream>> GetLiveStreamsAsync(Session s) => GetListAsync<LiveStream>(s, "get_live_streams");
    public Task<List<LiveCategory>> GetVodCategoriesAsync(Session s) => GetListAsync<LiveCategory>(s, "get_vod_categories");
    public Task<List<VodStream>> GetVodStreamsAsync(Session s) => GetListAsync<VodStream>(s, "get_vod_streams");
    public Task<List<LiveCategory>> GetSeriesCategoriesAsync(Session s) => GetListAsync<LiveCategory>(s, "get_series_categories");
    public Task<List<SeriesItem>> GetSeriesAsync(Session s) => GetListAsync<SeriesItem>(s, "get_series");

    public async Task<VodInfoMeta?> GetVodInfoAsync(Session s, int streamId)
        => (await GetAsync<JsonObject>(s, $"get_vod_info&vod_id={streamId}"))?["info"].Deserialize<VodInfoMeta>(Json);

    public Task<SeriesInfoResponse?> GetSeriesInfoAsync(Session s, int seriesId)
        => GetAsync<SeriesInfoResponse>(s, $"get_series_info&series_id={seriesId}");

    /// <summary>Programa actual y siguiente de un canal; null si el panel no trae entradas.</summary>
    public async Task<EpgInfo?> GetShortEpgAsync(Session s, int streamId)
    {
        var reply = await GetAsync<JsonObject>(s, $"get_short_epg&stream_id={streamId}");
        var listings = reply?["epg_listings"]?.AsArray();
        if (listings is not { Count: > 0 }) return null;

        // The first entry is taken as the programme on air, and the second, if present, supplies
        // NextTitle.
        var now = listings[0]!;
        return new EpgInfo
        {
            Title = DecodeTitle(now["title"]),
            Start = FromUnix(now["start_timestamp"]),
            Stop = FromUnix(now["stop_timestamp"]),
            NextTitle = listings.Count > 1 ? DecodeTitle(listings[1]!["title"]) : null,
        };
    }

    // Los paneles mandan los títulos de la EPG en base64.
    private static string? DecodeTitle(JsonNode? title)
        => title is null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(title.GetValue<string>()));

    /// <summary>
    /// Parses the node's text as unix seconds; a missing or unparsable value gives MinValue, as
    /// EpgInfo documents.
    /// </summary>
    private static DateTimeOffset FromUnix(JsonNode? timestamp)
        => long.TryParse(timestamp?.ToString(), out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : DateTimeOffset.MinValue;

    public static string LiveUrl(Session s, int streamId)
        => $"{s.Server}/live/{s.User}/{s.Password}/{streamId}.ts";

    public static string MovieUrl(Session s, int streamId, string? extension)
        => $"{s.Server}/movie/{s.User}/{s.Password}/{streamId}.{extension}";

    public static string EpisodeUrl(Session s, string episodeId, string? extension)
        => $"{s.Server}/series/{s.User}/{s.Password}/{episodeId}.{extension}";
}
