// Stand-in for the servers KatipBrowser cannot reach here: the company portal's auth, core and CRM APIs
// (paths under /api) and İSG-KATİP's API (paths under /be), served by one process from memory,
// seeded from seed.json.
namespace KatipServers;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(StubState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));

        var app = builder.Build();
        var state = app.Services.GetRequiredService<StubState>();
        PortalApi.Map(app, state);
        IsgKatipApi.Map(app, state);
        return app;
    }
}
