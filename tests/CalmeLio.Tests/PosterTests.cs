/*
 * Checks OmdbService and ImageProbe against the local panel server, whose /omdb route checks the
 * key and looks titles up ignoring case.
 */
using CalmeLio.Services;

namespace CalmeLio.Tests;

[Collection("panel")]
public class PosterTests(PanelFixture panel)
{
    [Fact]
    public async Task Omdb_GivesPostersOfKnownTitlesOnly()
    {
        // OmdbService reads both variables on each call, so changing them between calls takes
        // effect at once.
        Environment.SetEnvironmentVariable("OMDB_URL", panel.Url + "/omdb/");
        Environment.SetEnvironmentVariable("OMDB_API_KEY", "demo");
        Assert.Equal("https://posters.example.org/el-faro.jpg", await OmdbService.GetPosterAsync("El Faro"));
        Assert.Null(await OmdbService.GetPosterAsync("Sin Rastro"));
        Assert.Null(await OmdbService.GetPosterAsync("Vecinos")); // "N/A"

        Environment.SetEnvironmentVariable("OMDB_API_KEY", "wrong");
        // A wrong key gets a 401 reply; the exception it causes is caught and comes back as null.
        Assert.Null(await OmdbService.GetPosterAsync("El Faro"));

        Environment.SetEnvironmentVariable("OMDB_API_KEY", null);
        Assert.False(OmdbService.IsConfigured);
        Assert.Null(await OmdbService.GetPosterAsync("El Faro"));
    }

    [Fact]
    public async Task ImageProbe_IsReachableOnlyOnSuccess()
    {
        Assert.True(await ImageProbe.IsReachableAsync(panel.Url + "/player_api.php", 1500));
        // The server has no route for stream paths, so this URL gets 404.
        Assert.False(await ImageProbe.IsReachableAsync(panel.Url + "/live/demo/demo/101.ts", 1500));
        Assert.False(await ImageProbe.IsReachableAsync("no es una url", 1500));
    }
}
