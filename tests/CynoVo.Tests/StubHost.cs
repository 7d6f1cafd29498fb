using CynoVo.Stubs;
using Microsoft.AspNetCore.Builder;

namespace CynoVo.Tests;

/// <summary>The stand-in server (stubs/CynoVo.Stubs), started on 127.0.0.1 on a free port for a test.</summary>
public sealed class StubHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>Its base address, such as http://127.0.0.1:41234 (no trailing slash).</summary>
    public string Url { get; }

    private StubHost(WebApplication app)
    {
        _app = app;
        Url = app.Urls.First().TrimEnd('/');
    }

    /// <summary>A stand-in's store, kept in the app's properties under its type's name.</summary>
    public T Store<T>() => (T)((IApplicationBuilder)_app).Properties[typeof(T).Name]!;

    public static async Task<StubHost> StartAsync()
    {
        var app = StubServer.Build([], "http://127.0.0.1:0");
        await app.StartAsync();
        return new StubHost(app);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
