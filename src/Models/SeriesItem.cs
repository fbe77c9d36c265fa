/*
 * Maps one series from get_series plus the poster the grid shows for it; PosterUrl starts as the
 * server's cover and raises PropertyChanged on each set, so a poster found later replaces it on
 * screen.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace CalmeLio.Models;

public class SeriesItem : INotifyPropertyChanged
{
    /// <summary>
    /// Null until a poster is set; setting it back to null makes PosterUrl fall back to Cover
    /// again.
    /// </summary>
    private string? _posterUrl;

    [JsonPropertyName("num")] public int Num { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("series_id")] public int SeriesId { get; set; }
    [JsonPropertyName("cover")] public string? Cover { get; set; }
    [JsonPropertyName("category_id")] public string? CategoryId { get; set; }
    [JsonPropertyName("genre")] public string? Genre { get; set; }
    [JsonPropertyName("year")] public string? DisplayYear { get; set; }

    [JsonIgnore] public bool PosterFetchAttempted { get; set; }

    /// <summary>Empieza siendo la portada del servidor; avisa al cambiar, como en <see cref="VodStream"/>.</summary>
    [JsonIgnore]
    public string? PosterUrl
    {
        get => _posterUrl ?? Cover;
        set
        {
            _posterUrl = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PosterUrl)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
