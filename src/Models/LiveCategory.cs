using System.Text.Json.Serialization;

namespace CalmeLio.Models;

/// <summary>Categoría del panel; también sirve para las de películas y series.</summary>
public class LiveCategory
{
    [JsonPropertyName("category_id")] public string CategoryId { get; set; } = "";
    [JsonPropertyName("category_name")] public string CategoryName { get; set; } = "";
}
