using System.IO;
using System.Text.Json;
using CalmeLio.Models;

namespace CalmeLio.Services;

public static class SettingsStore
{
    /// <summary>Carpeta de datos de la aplicación del usuario, donde se guardan la sesión y los ajustes.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalmeLio");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>Ajustes guardados, o los de por defecto si aún no hay fichero.</summary>
    public static AppSettings Load()
        => File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
    }
}
