/*
 * Maps one film from get_vod_streams plus the poster the grid shows; its container extension
 * completes the playback URL, and PosterUrl swaps the server icon for a poster found later,
 * notifying bindings.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace CalmeLio.Models;

public class VodStream : INotifyPropertyChanged
{
    /// <summary>
    /// Overrides StreamIcon once set; setting null restores the server icon.
    /// </summary>
    private string? _posterUrl;

    [JsonPropertyName("num")] public int Num { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("stream_id")] public int StreamId { get; set; }
    [JsonPropertyName("stream_icon")] public string? StreamIcon { get; set; }
    [JsonPropertyName("category_id")] public string? CategoryId { get; set; }
    [JsonPropertyName("container_extension")] public string? ContainerExtension { get; set; }
    [JsonPropertyName("genre")] public string? Genre { get; set; }
    [JsonPropertyName("year")] public string? DisplayYear { get; set; }

    public string Initials => InitialsHelper.From(Name);

    /// <summary>
    /// Ignored by JSON, so it starts false on every item the panel sends.
    /// </summary>
    [JsonIgnore] public bool PosterFetchAttempted { get; set; }

    /// <summary>Empieza siendo el icono del servidor; avisa al cambiar para que la rejilla muestre la portada hallada después.</summary>
    [JsonIgnore]
    public string? PosterUrl
    {
        get => _posterUrl ?? StreamIcon;
        set
        {
            _posterUrl = value;
            // Raised on every set, even when the value is unchanged.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PosterUrl)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
