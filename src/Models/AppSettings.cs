namespace CalmeLio.Models;

public class AppSettings
{
    /// <summary>PIN que protege el popup de ajustes.</summary>
    public string Pin { get; set; } = "0000";

    // Ids de las categorías ocultas de cada sección.
    public HashSet<string> HiddenLive { get; set; } = new();
    public HashSet<string> HiddenMovies { get; set; } = new();
    public HashSet<string> HiddenSeries { get; set; } = new();
}
