namespace CynoVo.Stubs;

/// <summary>Builds the stand-in server: one web application with every stand-in's routes.</summary>
public static class StubServer
{
    /// <summary>The folder of the data files the stand-ins search (stubs/CynoVo.Stubs/data).</summary>
    public static string DataFolder => Path.Combine(AppContext.BaseDirectory, "data");

    public static WebApplication Build(string[] args, string? url = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        if (url != null) builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapMaps();
        app.MapBackend();
        return app;
    }
}
