/*
 * Maps one episode from the panel's series info, read with the API client's options so numbers
 * sent as text still parse; DisplayTitle gives the title, or "Episodio 3" for episode 3 when the
 * title is null or blank.
 */
using System.Text.Json.Serialization;

namespace CalmeLio.Models;

public class Episode
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("episode_num")] public int EpisodeNum { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("container_extension")] public string? ContainerExtension { get; set; }
    [JsonPropertyName("info")] public EpisodeInfo? Info { get; set; }

    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? $"Episodio {EpisodeNum}" : Title;
}

public class EpisodeInfo
{
    [JsonPropertyName("movie_image")] public string? MovieImage { get; set; }
    [JsonPropertyName("cover_big")] public string? CoverBig { get; set; }
}
