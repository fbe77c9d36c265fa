// Stand-in for an IPTV panel's player_api.php and for the OMDb poster service, neither of which can
// be had here. Every answer is computed from data.json beside this file and the request. It serves
// no video: a stream URL gets 404.
using System.Text;
using System.Text.Json.Nodes;

namespace IptvServer;

public static class PanelServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Field names go out as written ("user_info", "Poster"), as the real services send them.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        var account = data["user_info"]!;

        app.MapGet("/player_api.php", (string? username, string? password, string? action, int? vod_id, int? series_id, int? stream_id) =>
        {
            var signedIn = username == (string?)account["username"] && password == (string?)account["password"];
            if (action is null)
            {
                var userInfo = signedIn ? account.DeepClone().AsObject() : new JsonObject();
                userInfo["auth"] = signedIn ? 1 : 0;
                return Results.Json(new { user_info = userInfo, server_info = data["server_info"] });
            }
            if (!signedIn) return Results.Unauthorized();

            return action switch
            {
                "get_live_categories" => Results.Json(data["live_categories"]),
                "get_live_streams" => Results.Json(Listing(data["live_streams"], "epg")),
                "get_vod_categories" => Results.Json(data["vod_categories"]),
                "get_vod_streams" => Results.Json(Listing(data["vod_streams"], "info")),
                "get_series_categories" => Results.Json(data["series_categories"]),
                "get_series" => Results.Json(Listing(data["series"], "seasons")),
                "get_vod_info" => Results.Json(new { info = Find(data["vod_streams"], "stream_id", vod_id)?["info"] ?? new JsonArray() }),
                "get_series_info" => Results.Json(new { episodes = Find(data["series"], "series_id", series_id)?["seasons"] ?? new JsonArray() }),
                "get_short_epg" => Results.Json(new { epg_listings = ShortEpg(Find(data["live_streams"], "stream_id", stream_id)) }),
                _ => Results.Json(new JsonArray()),
            };
        });

        app.MapGet("/omdb", (string? apikey, string? t) =>
        {
            var omdb = data["omdb"]!;
            if (apikey != (string?)omdb["api_key"])
                return Results.Json(new { Response = "False", Error = "Invalid API key!" }, statusCode: 401);
            var poster = omdb["posters"]!.AsObject().FirstOrDefault(p => string.Equals(p.Key, t, StringComparison.OrdinalIgnoreCase)).Value;
            return poster is null
                ? Results.Json(new { Response = "False", Error = "Movie not found!" })
                : Results.Json(new { Title = t, Poster = poster, Response = "True" });
        });

        return app;
    }

    // The lists as the panel sends them: each item without the details that other actions answer.
    private static JsonArray Listing(JsonNode? items, string details)
        => new(items!.AsArray().Select(item =>
        {
            var copy = item!.DeepClone().AsObject();
            copy.Remove(details);
            return (JsonNode)copy;
        }).ToArray());

    private static JsonNode? Find(JsonNode? items, string idField, int? id)
        => items!.AsArray().FirstOrDefault(item => (int)item![idField]! == id);

    // A channel's programmes repeat one after another from midnight UTC; the listing starts at the
    // programme on air now and holds the next three. Titles go out in base64, as panels send them.
    private static JsonArray ShortEpg(JsonNode? channel)
    {
        var listings = new JsonArray();
        var programmes = channel?["epg"]?.AsArray();
        if (programmes is not { Count: > 0 }) return listings;

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var start = now - now % 86400;
        for (var i = 0; listings.Count < 4; i++)
        {
            var programme = programmes[i % programmes.Count]!;
            var stop = start + (int)programme["minutes"]! * 60;
            if (stop > now)
                listings.Add(new JsonObject
                {
                    ["title"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)programme["title"]!)),
                    ["start_timestamp"] = start.ToString(),
                    ["stop_timestamp"] = stop.ToString(),
                });
            start = stop;
        }
        return listings;
    }
}
