using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZenveVan.ApiStub;
using ZenveVan.Mac;
using ZenveVan.Mac.ViewModels;
using ZenveVan.Mac.Views;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Tests;

/// <summary>
/// The client's container as App.ConfigureServices builds it, pointed at the API stand-in started
/// in-process on a loopback port, with its own data folder. Only what belongs to the user's
/// desktop is played by the test: file dialogs, the system opener and message-box answers.
/// </summary>
public sealed class ClientHost : IDisposable
{
    private static readonly Lazy<Task<WebApplication>> Stub = new(async () =>
    {
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app;
    });

    public static async Task<string> StubUrlAsync() => (await Stub.Value).Urls.First();

    public ServiceProvider Services { get; private set; } = null!;
    public required string ApiUrl { get; init; }
    public required string DataDir { get; init; }
    public FakeDialogs Dialogs { get; } = new();
    public FakeLauncher Launcher { get; } = new();
    public FakeMessageBox MessageBox { get; } = new();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A new client; pass the DataDir of an earlier one to play a restart on the same device.</summary>
    public static async Task<ClientHost> StartAsync(string? dataDir = null, Dictionary<string, string?>? settings = null)
    {
        var url = (await StubUrlAsync()).TrimEnd('/');
        dataDir ??= Directory.CreateTempSubdirectory("zenvevan-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDir);
        var overrides = new Dictionary<string, string?>
        {
            ["ApiServer:BaseUrl"] = url,
            ["MacClient:SparkleFeedUrl"] = url + "/appcast.xml",
            ["Updates:Url"] = url + "/download",
            ["Updates:CheckDelaySeconds"] = "0",
            ["LegalUrls:OfferUrl"] = url + "/legal/offer",
            ["LegalUrls:PrivacyUrl"] = url + "/legal/privacy",
            ["LegalUrls:DownloadUrl"] = url + "/download"
        };
        foreach (var (k, v) in settings ?? [])
            overrides[k] = v;
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddInMemoryCollection(overrides)
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        App.ConfigureServices(services, configuration);
        var host = new ClientHost { ApiUrl = url, DataDir = dataDir };
        services.AddSingleton<IDialogService>(host.Dialogs);
        services.AddSingleton<ISafeLauncherService>(host.Launcher);
        services.AddSingleton<IMessageBoxService>(host.MessageBox);
        host.Services = services.BuildServiceProvider();
        return host;
    }

    /// <summary>Registers a new account through the client and signs in with it.</summary>
    public async Task<string> SignInNewUserAsync(string password = "secret123")
    {
        var email = $"user{Guid.NewGuid():N}@example.com";
        var auth = Get<IAuthenticationService>();
        await auth.RegisterAsync(email, password, "Иван Петров");
        await auth.LoginAsync(email, password);
        return email;
    }

    /// <summary>
    /// Buys a package through the stub's payment API and marks it paid with the stub-only hook, as
    /// only a test may (DESIGN.md, billing stand-in).
    /// </summary>
    public async Task CreditAsync(int ballots, decimal amountRub = 199)
    {
        using var http = new HttpClient { BaseAddress = new Uri(ApiUrl) };
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", Get<AuthSessionStore>().Current!.AccessToken);
        var created = await http.PostAsJsonAsync("/api/payment/create", new { ballots, amountRub });
        created.EnsureSuccessStatusCode();
        var payment = await created.Content.ReadFromJsonAsync<PaymentResultJson>();
        (await http.PostAsync($"/stub/payments/{payment!.PaymentId}/paid", null)).EnsureSuccessStatusCode();
    }

    private sealed record PaymentResultJson(string PaymentId);

    /// <summary>A new user signed in, the shell started and shown in the main window, as the program starts it.</summary>
    public async Task<(MainShellViewModel Shell, MainWindow Main)> ShowMainWindowAsync()
    {
        await SignInNewUserAsync();
        var shell = Get<MainShellViewModel>();
        await shell.InitializeAsync();
        var main = new MainWindow { DataContext = shell };
        main.Show();
        return (shell, main);
    }

    public void Dispose() => Services.Dispose();
}
