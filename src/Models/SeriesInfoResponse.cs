using System.Text.Json.Serialization;

namespace CalmeLio.Models;

/// <summary>Respuesta de <c>get_series_info</c>: episodios por número de temporada.</summary>
public class SeriesInfoResponse
{
    [JsonPropertyName("episodes")] public Dictionary<string, List<Episode>>? Episodes { get; set; }
}
