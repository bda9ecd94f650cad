/*
 * Checks sign-in, registration, password reset, Yandex sign-in and session restore against the
 * stub API server, through the client's own services and view models. Each test starts its own
 * ClientHost. The login tests drive AuthViewModel commands and read ErrorMessage and the
 * Authenticated event. The restore tests sign in on a first host and dispose it, then start a
 * second host on the same data directory and let MacSessionCoordinator choose the first window.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Xunit;
using ZenveVan.Mac.Services;
using ZenveVan.Mac.ViewModels;
using ZenveVan.Mac.Views;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Tests;

/// <summary>Start and sign in: the login window's jobs and the session restore, against the API stand-in.</summary>
public class AccountTests
{
    private const string Password = "secret123";

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each call yields a new address. The
    /// stub keys Users by email, ignoring case, so a reused address would meet an existing account.
    /// </summary>
    private static string NewEmail() => $"user{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Subscribes before any command runs and returns a probe rather than a bool. The closure reads
    /// the captured flag when it is called, so call it after awaiting the command.
    /// </summary>
    private static (AuthViewModel Vm, Func<bool> Authenticated) LoginWindow(ClientHost host)
    {
        var vm = host.Get<AuthViewModel>();
        var raised = false;
        vm.Authenticated += () => raised = true;
        return (vm, () => raised);
    }

    /// <summary>Plays the program's start (MacSessionCoordinator) and returns the first window it shows.</summary>
    private static async Task<Window> StartClientAsync(ClientHost host)
    {
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        var session = host.Get<MacSessionCoordinator>();
        session.Attach(desktop);
        // Not awaited, so the loop can poll for the first window while start-up goes on. A failure
        // inside StartAsync is not rethrown here; it shows up as the TimeoutException below.
        _ = session.StartAsync();
        // At most 400 polls of 25 ms, about 10 seconds, stopping as soon as MainWindow is set.
        for (var i = 0; i < 400 && desktop.MainWindow is null; i++)
            await Task.Delay(25);
        return desktop.MainWindow ?? throw new TimeoutException("No window was shown.");
    }

    [Fact]
    public async Task SignIn_WithRegisteredEmailAndPassword_RaisesAuthenticated()
    {
        using var host = await ClientHost.StartAsync();
        var email = NewEmail();
        await host.Get<IAuthenticationService>().RegisterAsync(email, Password, "Иван Петров");
        var (vm, authenticated) = LoginWindow(host);

        vm.Email = email;
        vm.Password = Password;
        await vm.LoginCommand.ExecuteAsync(null);

        Assert.True(authenticated(), vm.ErrorMessage);
        Assert.Equal(email, host.Get<IAuthenticationService>().UserEmail);
    }

    [Fact]
    public async Task SignIn_MalformedEmailOrWrongPassword_ShowsTheReason()
    {
        using var host = await ClientHost.StartAsync();
        var email = NewEmail();
        await host.Get<IAuthenticationService>().RegisterAsync(email, Password, "Иван Петров");
        var (vm, authenticated) = LoginWindow(host);

        vm.Email = "ivan.example.com";
        vm.Password = Password;
        await vm.LoginCommand.ExecuteAsync(null);
        // ErrorMessage is reassigned on each run, so each assertion reads the message of the run
        // just before it.
        Assert.Equal("Введите корректный email.", vm.ErrorMessage);

        vm.Email = email;
        vm.Password = "wrong-password";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Неверный email или пароль.", vm.ErrorMessage);
        Assert.False(authenticated());
        Assert.False(host.Get<IAuthenticationService>().IsAuthenticated);
    }

    [Fact]
    public async Task Register_ShowsAccountCreated_SwitchesToLogin_RefusesSecondTime()
    {
        using var host = await ClientHost.StartAsync();
        var (vm, _) = LoginWindow(host);
        vm.SelectedTab = 1;
        vm.FullName = "Анна Смирнова";
        vm.Email = NewEmail();
        vm.Password = Password;

        await vm.RegisterCommand.ExecuteAsync(null);
        Assert.StartsWith("Аккаунт создан", vm.ErrorMessage);
        Assert.True(vm.IsLoginTab);
        Assert.True(await host.Get<IAuthenticationService>().LoginAsync(vm.Email, Password));

        // The form still holds the same email and password, so this run registers a duplicate and
        // must be refused.
        await vm.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("Пользователь с таким email уже зарегистрирован.", vm.ErrorMessage);
    }

    [Fact]
    public async Task ForgotPassword_ShowsTheNeutralAnswer()
    {
        using var host = await ClientHost.StartAsync();
        var (vm, _) = LoginWindow(host);
        vm.SelectedTab = 2;
        vm.Email = NewEmail();

        await vm.ForgotPasswordCommand.ExecuteAsync(null);

        // This address was never registered, yet the same neutral confirmation is expected.
        Assert.Equal("Если email зарегистрирован, письмо для сброса пароля отправлено.", vm.ErrorMessage);
    }

    [Fact]
    public async Task YandexSignIn_CompletesWhenTheAuthorizePageIsVisited()
    {
        using var host = await ClientHost.StartAsync();
        var (vm, authenticated) = LoginWindow(host);
        // The test is the user's browser: it opens the page and follows the redirect to the loopback.
        using var browser = new HttpClient();
        Task<HttpResponseMessage>? visit = null;
        // The handler starts fetching each opened URL and keeps the Task unawaited, so the command
        // can finish. The Task is awaited at the end only to read the page the browser lands on.
        host.Launcher.UrlOpened += url => visit = browser.GetAsync(url);

        await vm.YandexLoginCommand.ExecuteAsync(null);

        Assert.True(authenticated(), vm.ErrorMessage);
        Assert.StartsWith(host.ApiUrl + "/oauth/yandex/authorize?redirect_uri=", host.Launcher.Opened.Single());
        Assert.Equal("yandex-user@yandex.ru", host.Get<IAuthenticationService>().UserEmail);
        Assert.Contains("Можно вернуться в приложение", await (await visit!).Content.ReadAsStringAsync());
    }

    [AvaloniaFact]
    public async Task NewStart_AfterSignIn_RestoresSessionWithoutLoginWindow()
    {
        string dataDir;
        // The first host is disposed when this block ends, before the second starts on the same
        // DataDir, so only what was persisted there carries over.
        using (var first = await ClientHost.StartAsync())
        {
            await first.SignInNewUserAsync();
            dataDir = first.DataDir;
        }

        using var host = await ClientHost.StartAsync(dataDir);
        var window = await StartClientAsync(host);

        Assert.True(window is MainWindow, "Shown: " + window.GetType().Name + "; " + string.Join(" | ", host.MessageBox.Shown));
        Assert.True(host.Get<IAuthenticationService>().IsAuthenticated);
        host.Get<ClientSessionNotifications>().Stop();
        window.Close();
    }

    [AvaloniaFact]
    public async Task NewStart_WithTokenTheServerNoLongerKnows_ShowsLoginWindowAndForgetsIt()
    {
        string dataDir;
        using (var first = await ClientHost.StartAsync())
        {
            await first.SignInNewUserAsync();
            // Invalidates the tokens on the server while the first host's saved copy stays in
            // DataDir, so the second start finds a token the server rejects.
            Assert.True(await first.Get<IAccountLifecycleClient>().LogoutEverywhereAsync());
            dataDir = first.DataDir;
        }

        using var host = await ClientHost.StartAsync(dataDir);
        var window = await StartClientAsync(host);

        Assert.IsType<AuthWindow>(window);
        Assert.False(host.Get<IAuthenticationService>().IsAuthenticated);
        // The rejected session must also be removed from storage, not just skipped, or every later
        // start would try it again.
        Assert.Null(await host.Get<AuthSessionStore>().LoadPersistedAsync());
        window.Close();
    }

    [Fact]
    public async Task UntrustedApiWarning_OnlyForHostOutsideTrustedHosts()
    {
        using (var trusted = await ClientHost.StartAsync())
            Assert.False(trusted.Get<AuthViewModel>().ShowDomainWarning);

        // An unknown host in ApiServer:BaseUrl turns the warning on, and its text names the host
        // without the scheme.
        using var other = await ClientHost.StartAsync(settings: new() { ["ApiServer:BaseUrl"] = "http://api.example.net" });
        var vm = other.Get<AuthViewModel>();
        Assert.True(vm.ShowDomainWarning);
        Assert.Equal("API: api.example.net. Убедитесь, что это официальный сервер ZenveVan.", vm.DomainWarningText);
    }
}
