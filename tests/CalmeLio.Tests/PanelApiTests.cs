/*
 * Runs ApiClient against the local panel server shared by the "panel" collection, checking login,
 * each catalogue call, EPG, account data and the URL builders, and finally the display fallbacks
 * that need no server. Tests that need catalogue data sign in first with the demo account and pass
 * the session on.
 */
using CalmeLio.Models;
using CalmeLio.Services;

namespace CalmeLio.Tests;

[Collection("panel")]
public class PanelApiTests(PanelFixture panel)
{
    private readonly ApiClient _api = new();

    /// <summary>
    /// The null-forgiving unwrap throws if the panel refuses the demo account, so a refused login
    /// fails the test right there.
    /// </summary>
    private async Task<Session> SignInAsync() => (await _api.LoginAsync(panel.Url, "demo", "demo"))!.Value.Session;

    [Fact]
    public async Task SignIn_WithTheAccount_GivesSessionAndPanelName()
    {
        // The trailing slash checks that Session.Server is stored trimmed.
        var result = await _api.LoginAsync(panel.Url + "/", "demo", "demo");

        Assert.NotNull(result);
        Assert.Equal((panel.Url, "demo", "demo"), (result.Value.Session.Server, result.Value.Session.User, result.Value.Session.Password));
        Assert.Equal("CalmeLio Demo", result.Value.Branding.ResolvedAppName);
    }

    [Fact]
    public async Task SignIn_IsRefusedForWrongPassword_AndFailsWithoutPanel()
    {
        Assert.Null(await _api.LoginAsync(panel.Url, "demo", "wrong"));
        // Nothing is expected to answer on port 1, so the connection failure propagates from
        // LoginAsync as HttpRequestException instead of becoming null.
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.LoginAsync("http://127.0.0.1:1", "demo", "demo"));
    }

    [Fact]
    public async Task Catalogue_WithWrongCredentials_Fails()
    {
        var session = new Session { Server = panel.Url, User = "demo", Password = "wrong" };
        // The server answers any action with wrong credentials with 401, which GetFromJsonAsync
        // turns into HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetLiveStreamsAsync(session));
    }

    [Fact]
    public async Task LiveCatalogue_HasCategoriesAndTheirChannels()
    {
        var session = await SignInAsync();
        var categories = await _api.GetLiveCategoriesAsync(session);
        var channels = await _api.GetLiveStreamsAsync(session);

        Assert.Equal(["Noticias", "Deportes", "Infantil"], categories.Select(c => c.CategoryName));
        // Channels come as one flat list; this keeps those of the first category and orders them
        // by Num.
        var news = channels.Where(c => c.CategoryId == categories[0].CategoryId).OrderBy(c => c.Num).ToList();
        Assert.Equal(["Actualidad 24", "Canal Sur"], news.Select(c => c.Name));
        Assert.Equal((102, "CS"), (news[1].StreamId, news[1].Initials));
    }

    [Fact]
    public async Task Films_ListWithDetails()
    {
        var session = await SignInAsync();
        var categories = await _api.GetVodCategoriesAsync(session);
        // Single fails the test if the list holds no film or several films of that name.
        var film = (await _api.GetVodStreamsAsync(session)).Single(f => f.Name == "Noche en Madrid");
        // The server's listing drops each film's info block, so plot, genre, date and duration
        // come only from get_vod_info.
        var meta = await _api.GetVodInfoAsync(session, film.StreamId);

        Assert.Equal(["Acción", "Drama"], categories.Select(c => c.CategoryName));
        Assert.Equal(("10", "mkv", "2019"), (film.CategoryId, film.ContainerExtension, film.DisplayYear));
        Assert.Equal("Un taxista cruza la ciudad en una sola noche.", meta!.Plot);
        Assert.Equal(("Acción, Thriller", "2019-05-03", "01:52:00"), (meta.Genre, meta.ReleaseDate, meta.Duration));
    }

    [Fact]
    public async Task Series_HaveSeasonsAndEpisodes()
    {
        var session = await SignInAsync();
        var series = (await _api.GetSeriesAsync(session)).Single(s => s.Name == "Vecinos");
        var info = await _api.GetSeriesInfoAsync(session, series.SeriesId);

        Assert.Contains(await _api.GetSeriesCategoriesAsync(session), c => c.CategoryId == series.CategoryId && c.CategoryName == "Comedia");
        // Season keys are strings, so they are sorted as text.
        Assert.Equal(["1", "2"], info!.Episodes!.Keys.Order());
        var season = info.Episodes["1"];
        // The second episode carries no title, so DisplayTitle falls back to its number.
        Assert.Equal(["La mudanza", "Episodio 2"], season.Select(e => e.DisplayTitle));
        Assert.Equal(("7011", "mp4"), (season[0].Id, season[0].ContainerExtension));
        Assert.Equal("https://posters.example.org/vecinos-1x01.jpg", season[0].Info!.MovieImage);
    }

    [Fact]
    public async Task Epg_GivesProgrammeOnAirAndNext_OrNothingWithoutEntries()
    {
        var session = await SignInAsync();
        var epg = await _api.GetShortEpgAsync(session, 101);

        // Actualidad 24 alternates "Última hora" (60 min) and "Debate" (120 min).
        Assert.InRange(DateTimeOffset.UtcNow, epg!.Start, epg.Stop);
        Assert.Contains(epg.Title, new[] { "Última hora", "Debate" });
        // Start and stop come from the server's computed schedule, so the length tells which
        // programme is on air.
        Assert.Equal(epg.Title == "Debate" ? 120 : 60, (epg.Stop - epg.Start).TotalMinutes);
        Assert.Equal(epg.Title == "Debate" ? "Última hora" : "Debate", epg.NextTitle);
        // Stream 301 yields an empty epg_listings array, which the client turns into null.
        Assert.Null(await _api.GetShortEpgAsync(session, 301));
    }

    [Fact]
    public async Task Account_ShowsStatusExpiryAndConnections()
    {
        // GetUserInfoAsync repeats the action-less login request and reads only user_info.
        var info = await _api.GetUserInfoAsync(await SignInAsync());

        Assert.True(info!.IsActive);
        Assert.Equal("01/01/2028", info.DisplayExpiration);
        Assert.Equal("2", info.MaxConnections);
    }

    [Fact]
    public void StreamUrls_FollowThePanelLayout()
    {
        // No server is contacted; the builders only join strings.
        var session = new Session { Server = "http://panel.test", User = "u", Password = "p" };

        Assert.Equal("http://panel.test/live/u/p/101.ts", ApiClient.LiveUrl(session, 101));
        Assert.Equal("http://panel.test/movie/u/p/501.mkv", ApiClient.MovieUrl(session, 501, "mkv"));
        Assert.Equal("http://panel.test/series/u/p/7011.mp4", ApiClient.EpisodeUrl(session, "7011", "mp4"));
    }

    [Fact]
    public void DisplayRules_FallBackWhenThePanelSendsNothing()
    {
        var expired = new UserInfo { Status = "Expired" };

        Assert.Equal((false, "Sin caducidad"), (expired.IsActive, expired.DisplayExpiration));
        Assert.Equal("CalmeLio", new Branding(null).ResolvedAppName);
        // The double space yields an empty word that RemoveEmptyEntries drops, and Take(2) ignores
        // the third word.
        Assert.Equal("CS", InitialsHelper.From("Canal  Sur Andalucía"));
    }
}
