/*
 * Keeps the signed-in session as session.json in the settings folder, creating the folder before
 * writing; Info is never written, Load returns null when no file exists, and Clear removes the
 * file.
 */
using System.IO;
using System.Text.Json;
using CalmeLio.Models;

namespace CalmeLio.Services;

/// <summary>Recuerda la sesión iniciada (servidor, usuario y contraseña) entre arranques.</summary>
public static class SessionStore
{
    private static string FilePath => Path.Combine(SettingsStore.Folder, "session.json");

    public static void Save(Session session)
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(session));
    }

    public static Session? Load()
        => File.Exists(FilePath) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(FilePath)) : null;

    public static void Clear() => File.Delete(FilePath);
}
