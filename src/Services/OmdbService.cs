using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace CalmeLio.Services;

/// <summary>Portadas de OMDb para las películas y series cuyo póster no da el panel.</summary>
public static class OmdbService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static string? ApiKey => Environment.GetEnvironmentVariable("OMDB_API_KEY");

    private static string BaseUrl => Environment.GetEnvironmentVariable("OMDB_URL") ?? "https://www.omdbapi.com/";

    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>URL del póster del título, o null si no hay clave, no se encuentra, es "N/A" o no hay respuesta.</summary>
    public static async Task<string?> GetPosterAsync(string title)
    {
        if (!IsConfigured) return null;
        try
        {
            var reply = await Http.GetFromJsonAsync<JsonObject>($"{BaseUrl}?apikey={Uri.EscapeDataString(ApiKey!)}&t={Uri.EscapeDataString(title)}");
            var poster = reply?["Response"]?.GetValue<string>() == "True" ? reply["Poster"]?.GetValue<string>() : null;
            return poster is null or "N/A" ? null : poster;
        }
        catch
        {
            return null;
        }
    }
}
