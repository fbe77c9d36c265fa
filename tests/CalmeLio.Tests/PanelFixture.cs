using IptvServer;
using Microsoft.AspNetCore.Builder;

namespace CalmeLio.Tests;

/// <summary>The stand-in panel, started once on a free loopback port for the tests that need it.</summary>
public sealed class PanelFixture : IAsyncLifetime
{
    private readonly WebApplication _app = PanelServer.Build(["--urls", "http://127.0.0.1:0"]);

    public string Url => _app.Urls.First();

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

[CollectionDefinition("panel")]
public class PanelCollection : ICollectionFixture<PanelFixture>;
