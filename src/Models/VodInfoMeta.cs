/*
 * Holds the detail fields that get_vod_info returns under "info"; every field is an optional
 * string, so a missing entry stays null instead of failing the read.
 */
using System.Text.Json.Serialization;

namespace CalmeLio.Models;

/// <summary>Ficha de una película (<c>info</c> de <c>get_vod_info</c>).</summary>
public class VodInfoMeta
{
    [JsonPropertyName("plot")] public string? Plot { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("genre")] public string? Genre { get; set; }
    [JsonPropertyName("releasedate")] public string? ReleaseDate { get; set; }
    [JsonPropertyName("duration")] public string? Duration { get; set; }
}
