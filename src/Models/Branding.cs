namespace CalmeLio.Models;

/// <summary>Nombre que da el panel en su respuesta de inicio de sesión (<c>server_info.server_name</c>), si lo da.</summary>
public record Branding(string? ServerName)
{
    public string ResolvedAppName => string.IsNullOrWhiteSpace(ServerName) ? "CalmeLio" : ServerName;
}
