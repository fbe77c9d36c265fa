/*
 * Checks that SettingsStore and SessionStore fall back when no file exists and read back what they
 * saved, each test in a fresh folder.
 */
using CalmeLio.Models;
using CalmeLio.Services;

namespace CalmeLio.Tests;

/// <summary>Each test gets an application-data folder of its own (XDG_CONFIG_HOME on Linux).</summary>
public class StoreTests
{
    /// <summary>
    /// xUnit builds a new instance per test, and Folder is computed on every access, so each test
    /// writes into its own temporary directory.
    /// </summary>
    public StoreTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public void Settings_AreDefaultsWithoutFile_AndLoadBackAsSaved()
    {
        var settings = SettingsStore.Load();
        Assert.Equal("0000", settings.Pin);
        Assert.Empty(settings.HiddenLive);

        settings.Pin = "4321";
        settings.HiddenLive.Add("1");
        settings.HiddenSeries.Add("20");
        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        Assert.Equal("4321", loaded.Pin);
        // The hidden sets round-trip through JSON arrays; an untouched set loads back empty.
        Assert.Equal(["1"], loaded.HiddenLive);
        Assert.Empty(loaded.HiddenMovies);
        Assert.Equal(["20"], loaded.HiddenSeries);
    }

    [Fact]
    public void Session_LoadsBackUntilCleared()
    {
        // The folder is new, so no session file exists yet.
        Assert.Null(SessionStore.Load());

        SessionStore.Save(new Session { Server = "http://panel.test", User = "demo", Password = "demo" });
        var loaded = SessionStore.Load();
        Assert.Equal(("http://panel.test", "demo", "demo"), (loaded!.Server, loaded.User, loaded.Password));

        SessionStore.Clear();
        Assert.Null(SessionStore.Load());
    }
}
