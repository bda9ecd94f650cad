// Stand-in for the product's API server (see README): builds the in-memory minimal API.
namespace ZenveVan.ApiStub;

public static partial class StubServer
{
    /// <summary>Builds the stub; "--urls http://127.0.0.1:0" picks a free loopback port for tests.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        // The stub's own file name: the tests' output folder also holds the client's appsettings.json.
        // Command-line arguments (--urls) still win over it.
        builder.Configuration.AddJsonFile("stubsettings.json", optional: false).AddCommandLine(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(new StubStore(builder.Configuration));
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
        var app = builder.Build();
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        app.MapAccount();
        MapStartup(app);
        MapBilling(app);
        MapGeneration(app);
        MapHistory(app);
        MapAssistant(app);
        MapAssistantTools(app);
        return app;
    }

    static partial void MapStartup(WebApplication app);

    static partial void MapBilling(WebApplication app);

    static partial void MapGeneration(WebApplication app);

    static partial void MapHistory(WebApplication app);

    static partial void MapAssistant(WebApplication app);

    static partial void MapAssistantTools(WebApplication app);
}
