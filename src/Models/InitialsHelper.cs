namespace CalmeLio.Models;

public static class InitialsHelper
{
    /// <summary>Iniciales que se muestran cuando no hay logo: las de las dos primeras palabras ("Canal Sur" → "CS").</summary>
    public static string From(string? name)
        => string.Concat((name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => char.ToUpperInvariant(w[0])));
}
