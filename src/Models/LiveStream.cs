/*
 * Maps one live channel from get_live_streams; StreamId builds its playback URL, and Initials
 * gives up to two letters for channels without a logo.
 */
using System.Text.Json.Serialization;

namespace CalmeLio.Models;

public class LiveStream
{
    [JsonPropertyName("num")] public int Num { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("stream_id")] public int StreamId { get; set; }
    [JsonPropertyName("stream_icon")] public string? StreamIcon { get; set; }
    [JsonPropertyName("category_id")] public string? CategoryId { get; set; }

    public string Initials => InitialsHelper.From(Name);
}
