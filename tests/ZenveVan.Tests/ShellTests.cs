/*
 * Runs the real client on Avalonia's headless platform against a host from ClientHost and drives
 * it as a user would. Start attaches the session coordinator to a fresh desktop lifetime and
 * starts it without awaiting. Tests then poll with WaitForAsync, which pumps the UI dispatcher
 * between probes, until a window or view-model state appears. Some tests open a second host on the
 * same data folder to check what survives a restart. Stop ends session notifications and closes
 * owned windows before the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using ZenveVan.Mac.Services;
using ZenveVan.Mac.ViewModels;
using ZenveVan.Mac.Views;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Tests;

/// <summary>The running program end to end: start, main window, navigation, home, onboarding, campaign choice, theme, logout.</summary>
public class ShellTests
{
    /// <summary>Starts the program's session the way App does and returns its desktop lifetime.</summary>
    private static ClassicDesktopStyleApplicationLifetime Start(ClientHost host)
    {
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        var session = host.Get<MacSessionCoordinator>();
        session.Attach(desktop);
        // Left running unawaited; its progress is seen only through desktop.MainWindow and the
        // windows that window owns.
        _ = session.StartAsync();
        return desktop;
    }

    /// <summary>
    /// Polls up to 600 times with a 20 ms pause, about 12 seconds plus job time, running queued
    /// dispatcher work before each probe so UI-thread continuations can finish; returns the first
    /// non-null result, otherwise throws a TimeoutException named after T.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 600; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found)
                return found;
            await Task.Delay(20);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    /// <summary>
    /// Adapts a bool condition to WaitForAsync by returning a non-null string while it holds.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition) =>
        await WaitForAsync(() => condition() ? "ok" : null);

    /// <summary>
    /// Stops session notifications first, then closes owned windows from a copy made by ToList so
    /// closing one does not change the list being walked.
    /// </summary>
    private static void Stop(ClientHost host, ClassicDesktopStyleApplicationLifetime desktop)
    {
        host.Get<ClientSessionNotifications>().Stop();
        if (desktop.MainWindow is { } main)
        {
            foreach (var owned in main.OwnedWindows.ToList())
                owned.Close();
            main.Close();
        }
    }

    [AvaloniaFact]
    public async Task FirstSignIn_ShowsOnboardingAndCampaignChoiceOnce_ThenTheChosenPage()
    {
        // A brand-new user gets the five-step onboarding, then the campaign choice. Choosing
        // defense prep opens that page. A restart on the same folder must open the main window
        // with no owned windows and the home title.
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        var desktop = Start(host);

        var onboarding = await WaitForAsync(() => desktop.MainWindow?.OwnedWindows.OfType<OnboardingWindow>().FirstOrDefault());
        var steps = (OnboardingViewModel)onboarding.DataContext!;
        var seen = new List<string>();
        // The indicator is recorded before each Next, so the fifth entry is read on the last step.
        for (var i = 0; i < 5; i++)
        {
            seen.Add(steps.StepIndicator);
            steps.NextCommand.Execute(null);
        }
        Assert.Equal(["1 / 5", "2 / 5", "3 / 5", "4 / 5", "5 / 5"], seen);

        var choice = await WaitForAsync(() => desktop.MainWindow?.OwnedWindows.OfType<CampaignChoiceWindow>().FirstOrDefault());
        ((CampaignChoiceViewModel)choice.DataContext!).ChooseDefenseCommand.Execute(null);
        var shell = (MainShellViewModel)desktop.MainWindow!.DataContext!;
        await WaitUntilAsync(() => shell.CurrentRoute == AppRoute.DefensePrep);
        Assert.Equal("Подготовка к защите", shell.PageTitle);
        Assert.IsType<DefensePrepViewModel>(shell.CurrentPage);
        Stop(host, desktop);

        // Reusing DataDir keeps what the first run stored, so the second start is expected to skip
        // both onboarding and campaign choice.
        using var again = await ClientHost.StartAsync(host.DataDir);
        var next = Start(again);
        var main = await WaitForAsync(() => next.MainWindow as MainWindow);
        // Gives any late dialog time to appear before asserting none is owned; without the wait an
        // empty list could pass too early.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(main.OwnedWindows);
        Assert.Equal("Главная", ((MainShellViewModel)main.DataContext!).PageTitle);
        Stop(again, next);
    }

    [AvaloniaFact]
    public async Task Home_GreetsShowsBalanceAndRecentWork_EveryShortcutOpensItsPage()
    {
        using var host = await ClientHost.StartAsync();
        var email = await host.SignInNewUserAsync();
        // Credits 100 points so the generation can be paid for; the balance read afterwards is
        // expected to be below 100.
        await host.CreditAsync(100);
        await host.Get<IWorkflowOrchestrator>().GenerateAsync(
            new GenerationRequest { Theme = "Рынок труда молодёжи", WorkType = "Реферат", Discipline = "Экономика" },
            new Progress<int>(), CancellationToken.None);
        var balance = await host.Get<IBallotService>().GetBalanceAsync(host.Get<ICurrentUserAccessor>().GetRequiredUserId());

        var shell = host.Get<MainShellViewModel>();
        await shell.InitializeAsync();
        var home = Assert.IsType<HomeViewModel>(shell.CurrentPage);
        // The greeting uses the part of the e-mail before '@', e.g. "user@x" gives "user".
        Assert.Equal("Добро пожаловать, " + email.Split('@')[0], home.WelcomeTitle);
        Assert.Equal($"{balance} баллов", home.BalanceLabel);
        Assert.True(balance < 100);
        Assert.All(home.QuickActions, a => Assert.True(a.IsEnabled));
        // Recent work must hold one to six items, with the just-generated theme first.
        Assert.InRange(home.RecentItems.Count, 1, 6);
        Assert.Equal("Рынок труда молодёжи", home.RecentItems[0].Title);

        // What a binding of IsShellPageVisible last heard, from the generation page to each other one.
        var shellPageShown = shell.IsShellPageVisible;
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(shell.IsShellPageVisible))
                shellPageShown = shell.IsShellPageVisible;
        };
        // Blanking PageTitle before each shortcut lets the wait notice the new page setting its
        // title; this relies on every target page having a non-empty title.
        foreach (var action in home.QuickActions)
        {
            shell.PageTitle = "";
            home.NavigateCommand.Execute(action.Route);
            await WaitUntilAsync(() => shell.PageTitle != "");
            Assert.Equal(action.Route, shell.CurrentRoute);
            // A shortcut may open the generation page or any page other than home.
            Assert.True(shell.IsGenerationPage || shell.CurrentPage is not HomeViewModel, action.Title);
            // The last IsShellPageVisible notification must be the opposite of IsGenerationPage,
            // so bindings hide the shell page exactly on the generation page.
            Assert.True(!shell.IsGenerationPage == shellPageShown, action.Title);
        }
        // A recent item's route is expected to open the history hub.
        home.NavigateCommand.Execute(home.RecentItems[0].NavigateRoute);
        await WaitUntilAsync(() => shell.CurrentPage is HistoryHubViewModel);
        Assert.Equal("История", shell.PageTitle);

        // The home card follows a balance change as the sidebar does, without «Обновить».
        var window = new Window { Content = new HomeView { DataContext = home } };
        // Shown in a real window so bindings resolve and its TextBlocks exist in the visual tree.
        window.Show();
        await host.CreditAsync(100);
        // Only the shared ballot balance is refreshed; the home card must pick up the new sum
        // through its binding.
        await shell.Ballot.RefreshAsync();
        // Lets binding updates posted to the UI thread land before the text is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(balance + 100, shell.BallotBalance);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == $"{balance + 100} баллов");
        window.Close();
    }

    [AvaloniaFact]
    public async Task SidebarCollapseAndTheme_AreKeptAfterRestart()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        var shell = host.Get<MainShellViewModel>();
        await shell.InitializeAsync();
        var theme = host.Get<MacThemeService>();
        await theme.StartAsync();

        shell.ToggleSidebarCommand.Execute(null);
        await shell.ToggleThemeCommand.ExecuteAsync(null);
        var chosen = theme.Mode;
        // The chosen mode is applied to the application-wide theme variant right away.
        Assert.Equal(chosen == UiThemeMode.Dark ? ThemeVariant.Dark : ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        await shell.ToggleThemeCommand.ExecuteAsync(null);
        Assert.NotEqual(chosen, theme.Mode);
        await shell.ToggleThemeCommand.ExecuteAsync(null);
        // Gives settings written by the toggles time to be saved before the second host reads the
        // folder.
        await Task.Delay(200);

        using var again = await ClientHost.StartAsync(host.DataDir);
        // Unlike Start, this restores the stored session directly before the shell initializes.
        Assert.True(await again.Get<IAuthenticationService>().TryRestorePersistedSessionAsync());
        var restarted = again.Get<MainShellViewModel>();
        await restarted.InitializeAsync();
        await again.Get<MacThemeService>().StartAsync();
        Assert.True(restarted.IsSidebarCollapsed);
        Assert.Equal(chosen, again.Get<MacThemeService>().Mode);
    }

    [AvaloniaFact]
    public async Task Shell_ShowsBusyDuringRequests_AndAToastForANotification()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        await host.CreditAsync(100);
        var desktop = Start(host);
        var main = await WaitForAsync(() => desktop.MainWindow as MainWindow);
        var shell = (MainShellViewModel)main.DataContext!;

        // Collects every IsNetworkBusy change: a refresh must raise it at least once and end with
        // false.
        var busy = new List<bool>();
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainShellViewModel.IsNetworkBusy))
                busy.Add(shell.IsNetworkBusy);
        };
        await shell.Ballot.RefreshAsync();
        await WaitUntilAsync(() => !shell.IsNetworkBusy);
        Assert.Contains(true, busy);
        Assert.False(busy[^1]);

        // The toast for the earlier credit is expected to arrive through session notifications and
        // show in the main window's toast host.
        var toasts = main.GetVisualDescendants().OfType<InAppToastHost>().Single().Toasts;
        await WaitUntilAsync(() => toasts.Count > 0);
        Assert.Contains(toasts, t => t.Title == "Оплата получена");
        Stop(host, desktop);
    }

    [AvaloniaFact]
    public async Task Logout_ReturnsToLoginWindow_SigningInAgainOpensTheShell()
    {
        using var host = await ClientHost.StartAsync();
        var email = await host.SignInNewUserAsync();
        var desktop = Start(host);
        var main = await WaitForAsync(() => desktop.MainWindow as MainWindow);

        // The command ends only when the login window is done, as the program waits for the user there.
        _ = ((MainShellViewModel)main.DataContext!).LogoutCommand.ExecuteAsync(null);
        // The login window replaces the main window as the lifetime's MainWindow, and by then the
        // service is signed out.
        var login = await WaitForAsync(() => desktop.MainWindow as AuthWindow);
        Assert.False(host.Get<IAuthenticationService>().IsAuthenticated);

        var auth = (AuthViewModel)login.DataContext!;
        auth.Email = email;
        // Must match the password used when SignInNewUserAsync created the account.
        auth.Password = "secret123";
        await auth.LoginCommand.ExecuteAsync(null);
        await WaitForAsync(() => desktop.MainWindow as MainWindow);
        Stop(host, desktop);
    }

    [AvaloniaFact]
    public async Task ShellStart_WithHistoryAndTeachersUnavailable_StillOpensHome()
    {
        // Starts a separate stub API on a free port (port 0) and points the client at its first
        // URL. It is stopped after sign-in, so history and teacher requests during shell start
        // cannot reach it.
        var stub = ZenveVan.ApiStub.StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        await stub.StartAsync();
        using var host = await ClientHost.StartAsync(settings: new() { ["ApiServer:BaseUrl"] = stub.Urls.First() });
        await host.SignInNewUserAsync();
        await stub.StopAsync();

        var shell = host.Get<MainShellViewModel>();
        await shell.InitializeAsync();

        // Initialization must still reach home, with empty recent work instead of an error.
        Assert.IsType<HomeViewModel>(shell.CurrentPage);
        Assert.Empty(((HomeViewModel)shell.CurrentPage).RecentItems);
    }
}
