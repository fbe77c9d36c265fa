namespace CalmeLio.Models;

/// <summary>Programa en emisión de un canal y el título del siguiente.</summary>
public class EpgInfo
{
    public string? Title { get; set; }

    /// <summary><see cref="DateTimeOffset.MinValue"/> cuando la entrada no trae hora de inicio.</summary>
    public DateTimeOffset Start { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset Stop { get; set; } = DateTimeOffset.MinValue;
    public string? NextTitle { get; set; }
}
