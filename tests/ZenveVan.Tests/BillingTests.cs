/*
 * Runs the billing and account features end to end in a headless Avalonia client, against an API
 * server started in-process. Each test starts its own ClientHost, signs in a new user and drives
 * view models, services and windows, then checks balances, subscription state, status texts and
 * message-box texts. Payments become paid in one of two ways: through the server's
 * /stub/payments/{id}/paid endpoint, called directly, or through the Browser helper, which reacts
 * to the launcher opening a payment page. ConsentAnswers and the purchase-window capture hook
 * Window.WindowOpenedEvent, so they must be registered before the command that opens the window.
 * Show keeps the account page on screen until its Closer is disposed.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using ZenveVan.ApiStub;
using ZenveVan.Mac.Services;
using ZenveVan.Mac.ViewModels;
using ZenveVan.Mac.Views;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Tests;

/// <summary>Balance, purchases, subscription, legal consent, the account page and updates.</summary>
public sealed class BillingTests
{
    /// <summary>
    /// The first history request runs before any credit, so it must end with the empty-history
    /// message. CreditAsync pays over raw HTTP, bypassing the view model, so RefreshAsync has to
    /// run before Balance reads 100.
    /// </summary>
    [AvaloniaFact] // balance and its history window
    public async Task Balance_and_history_window_show_a_credited_purchase_or_say_empty()
    {
        // Each test gets a fresh data folder and container; the container is disposed when the
        // using scope ends.
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        var ballot = host.Get<BallotViewModel>();
        await ballot.ShowHistoryCommand.ExecuteAsync(null);
        Assert.Equal("История транзакций пуста.", ballot.HistoryError);

        await host.CreditAsync(100);
        await ballot.RefreshAsync();
        await ballot.ShowHistoryCommand.ExecuteAsync(null);
        // The window is bound to an already loaded view model, so its single ListBox must show the
        // one credited transaction.
        var window = new BallotHistoryWindow { DataContext = ballot };
        window.Show();
        Assert.Equal(100, ballot.Balance);
        Assert.Null(ballot.HistoryError);
        Assert.Equal(1, window.GetLogicalDescendants().OfType<ListBox>().Single().ItemCount);
        Assert.Equal((100, "Покупка пакета: 100 баллов"), (ballot.Transactions[0].Amount, ballot.Transactions[0].Description));
        window.Close();
    }

    [AvaloniaFact] // legal consent before the first payment; buy a package: unpaid, then paid
    public async Task Package_purchase_asks_consent_once_and_credits_only_a_paid_payment()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        var browser = new Browser(host);
        var ballot = host.Get<BallotViewModel>();
        // The first consent window is cancelled and the second accepted. Any later window would
        // get false, because the queue is empty by then, which is why Shown must stay at 2 on the
        // third purchase.
        using var consent = new ConsentAnswers(false, true);

        await ballot.BuyPackageCommand.ExecuteAsync(ballot.Packages[0]);
        Assert.Equal(1, consent.Shown);
        Assert.Empty(browser.Pages); // cancelling the consent stops the payment

        // This time consent is accepted, but Browser only loads the payment page without paying,
        // so the client reports a pending payment and the balance stays 0.
        await ballot.BuyPackageCommand.ExecuteAsync(ballot.Packages[0]);
        Assert.Equal(2, consent.Shown);
        Assert.Single(browser.Pages);
        Assert.Equal("Оплата принята. Баланс обновится после подтверждения.", host.MessageBox.Shown[^1]);
        Assert.Equal(0, ballot.Balance);

        // Browser reads PayFirst when the page opens. It marks the payment paid and only then
        // loads the page, so the client sees a paid payment and credits the package's 100.
        browser.PayFirst = true;
        await ballot.BuyPackageCommand.ExecuteAsync(ballot.Packages[0]);
        Assert.Equal(2, consent.Shown); // consent is not asked again
        Assert.Equal("Оплата прошла успешно.", host.MessageBox.Shown[^1]);
        Assert.Equal(100, ballot.Balance);
    }

    [AvaloniaFact] // buy a plan from the purchase window of the account page: unpaid stays inactive, paid becomes active
    public async Task Plan_purchase_activates_the_plan_only_when_paid()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        var browser = new Browser(host);
        // A single accepting answer: the check at the end expects one consent window across both
        // purchases.
        using var consent = new ConsentAnswers(true);
        var windows = new List<BallotPurchaseWindow>();
        // The handler records every BallotPurchaseWindow that opens; disposing it at the end of
        // the test removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<BallotPurchaseWindow>((w, _) => windows.Add(w));
        var settings = host.Get<SettingsViewModel>();
        using var page = Show(settings);
        await settings.Subscription.OpenSubscriptionPurchaseCommand.ExecuteAsync(null);
        // The plan is the Tag of a button in the purchase window, so the test buys exactly the
        // object the UI offers. The window is then closed and PurchasePlanAsync is called
        // directly.
        var plan = (SubscriptionPlanDto)Assert.Single(windows).GetVisualDescendants().OfType<Button>()
            .Select(b => b.Tag).OfType<SubscriptionPlanDto>().First(p => p.PlanId == "student");
        windows[0].Close();

        // What the window's "Подключить" runs for the chosen plan.
        var purchase = host.Get<ISubscriptionUiService>();
        var state = host.Get<ISubscriptionStateService>();
        // PurchasePlanAsync returns true for an unconfirmed payment as well; the outcomes differ
        // only in the message and in state.Current.IsActive.
        Assert.True(await purchase.PurchasePlanAsync(plan));
        Assert.Equal("Оплата принята. Подписка активируется после подтверждения платёжной системой.", host.MessageBox.Shown[^1]);
        Assert.False(state.Current.IsActive);

        browser.PayFirst = true;
        Assert.True(await purchase.PurchasePlanAsync(plan));
        Assert.Equal("Подписка успешно подключена.", host.MessageBox.Shown[^1]);
        Assert.Equal((true, "Student"), (state.Current.IsActive, settings.Subscription.PlanDisplayName));
        // Two purchases opened two payment pages, yet consent was asked only once.
        Assert.Equal((2, 1), (browser.Pages.Count, consent.Shown));
    }

    [AvaloniaFact] // subscription section of the account page; cancel ends at the period's end
    public async Task Subscription_section_shows_the_plan_and_cancels_at_period_end()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        // The plan is paid through the API before the page is shown, so the first RefreshAsync
        // already sees an active plan.
        await ActivatePlanAsync(host, "student");
        var settings = host.Get<SettingsViewModel>();
        using var page = Show(settings);
        var vm = settings.Subscription;
        await vm.RefreshAsync();
        Assert.Equal(("Student", "Активна"), (vm.PlanDisplayName, vm.PlanStatusText));
        Assert.NotEqual("—", vm.PeriodEndText);
        Assert.Contains(vm.UsageItems, u => u.FeatureKey == "Practice" && u.UsageLabel == "0 / 20");
        // Two transactions are expected, with exactly these type labels in this order.
        Assert.Equal(["Бонусные баллы", "Оформление"], vm.Transactions.Select(t => t.TypeLabel));

        // With Answer false the confirmation is declined, so CanCancel stays true; the second run
        // with true performs the cancellation.
        host.MessageBox.Answer = false;
        await vm.CancelSubscriptionCommand.ExecuteAsync(null);
        Assert.True(vm.CanCancel);
        host.MessageBox.Answer = true;
        await vm.CancelSubscriptionCommand.ExecuteAsync(null);
        Assert.StartsWith("Подписка отменена. Доступ сохранится до", host.MessageBox.Shown[^1]);
        Assert.Equal(("Отменена — доступ до конца периода", "Не запланировано", false),
            (vm.PlanStatusText, vm.NextBillingText, vm.CanCancel));
        // Cancellation keeps the plan active until the end of the period, so the state service
        // still reports IsActive.
        Assert.True(host.Get<ISubscriptionStateService>().Current.IsActive);
    }

    [AvaloniaFact] // the assistant gate: paywall without a plan, runs with one, says when a limit is used up
    public async Task Assistant_gate_follows_the_plan_and_its_limit()
    {
        using var host = await ClientHost.StartAsync();
        var email = await host.SignInNewUserAsync();
        // Subscription state is loaded before the gate's first refresh, as it would be after a
        // real login.
        await host.Get<ISubscriptionStateService>().SyncAfterLoginAsync();
        var analysis = host.Get<DocumentAnalysisViewModel>();
        var panel = new Window { Content = new SubscriptionPremiumPanel { DataContext = analysis } };
        panel.Show();
        var gate = analysis.Subscription;
        // The access service answers on the UI thread, where the gate's bindings and its cache are used.
        var answers = new List<bool>();
        // Each AccessChanged event records whether it was raised on the UI thread.
        host.Get<IAssistantSubscriptionUiAccess>().AccessChanged += (_, _) => answers.Add(Dispatcher.UIThread.CheckAccess());
        await gate.RefreshAsync();
        Assert.True(gate.ShowPaywall);
        Assert.False(gate.CanRun());

        await ActivatePlanAsync(host, "student");
        // The state service is refreshed before the gate, so the gate reads the newly active plan.
        await host.Get<ISubscriptionStateService>().RefreshAsync();
        await gate.RefreshAsync();
        Assert.True(gate.CanRun());
        Assert.Equal("Использовано 0 из 20", gate.UsageLine);

        using var http = new HttpClient { BaseAddress = new Uri(host.ApiUrl) };
        (await http.PostAsync($"/stub/users/{email}/usage/DocumentAnalysis?used=20", null)).EnsureSuccessStatusCode();
        await gate.RefreshAsync();
        Assert.False(gate.CanRun());
        Assert.True(gate.ShowLimitExhausted);
        Assert.Equal(("Лимит использования подписки исчерпан.", "Использовано 20 из 20"), (gate.StatusLine, gate.UsageLine));
        Assert.All(answers, Assert.True);
        // Assert.All passes on an empty list, so this check makes sure at least one event was
        // recorded.
        Assert.NotEmpty(answers);
        panel.Close();
    }

    [AvaloniaFact] // the account page: profile, sessions, password, verification, export, deletion, links, theme, reset, logout everywhere
    public async Task Account_page_runs_its_actions()
    {
        using var host = await ClientHost.StartAsync();
        // The password is passed explicitly because later steps log in with it over raw HTTP.
        var email = await host.SignInNewUserAsync("secret123");
        await host.CreditAsync(100);
        Assert.True(await CanLogInAsync(host, email, "secret123")); // a second session on another device
        var settings = host.Get<SettingsViewModel>();
        using var page = Show(settings);
        await settings.InitializeAsync();
        Assert.Equal((email, "Email не подтверждён", 100), (settings.AccountEmail, settings.EmailStatusText, settings.BallotBalance));
        Assert.Equal(2, settings.Sessions.Count);

        // Revoking the only non-current session must leave just the current one.
        await settings.RevokeSessionCommand.ExecuteAsync(settings.Sessions.Single(s => !s.IsCurrent));
        Assert.True(Assert.Single(settings.Sessions).IsCurrent);

        await settings.ResendVerificationCommand.ExecuteAsync(null);
        Assert.Equal("Письмо отправлено.", settings.AccountStatus);

        (settings.CurrentPassword, settings.NewPassword) = ("secret123", "newpass456");
        await settings.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Пароль изменён.", settings.AccountStatus);
        // After the change the old password must be refused and the new one accepted.
        Assert.False(await CanLogInAsync(host, email, "secret123"));
        Assert.True(await CanLogInAsync(host, email, "newpass456"));

        var export = Path.Combine(host.DataDir, "export.json");
        // The queued path is what the save dialog returns; the exported JSON must contain the
        // account's email.
        host.Dialogs.SaveAnswers.Enqueue(export);
        await settings.ExportDataCommand.ExecuteAsync(null);
        Assert.Contains(email, JsonDocument.Parse(await File.ReadAllTextAsync(export)).RootElement.ToString());

        // A wrong password is tried first to check the failure text; the current password,
        // newpass456, then succeeds.
        settings.DeleteAccountPassword = "wrong-password";
        await settings.RequestDeletionCommand.ExecuteAsync(null);
        Assert.Equal("Не удалось запросить удаление. Проверьте пароль.", settings.AccountStatus);
        settings.DeleteAccountPassword = "newpass456";
        await settings.RequestDeletionCommand.ExecuteAsync(null);
        Assert.Equal("Письмо с подтверждением удаления отправлено.", settings.AccountStatus);

        settings.OpenOfferCommand.Execute(null);
        settings.OpenPrivacyCommand.Execute(null);
        settings.OpenDownloadCommand.Execute(null);
        using var browser = new HttpClient();
        // Each legal and download URL must have been opened exactly once through the launcher, and
        // the server must answer it with success.
        foreach (var path in new[] { "/legal/offer", "/legal/privacy", "/download" })
            (await browser.GetAsync(Assert.Single(host.Launcher.Opened, u => u == host.ApiUrl + path))).EnsureSuccessStatusCode();

        settings.SelectedTheme = "Dark";
        await settings.ApplyThemeCommand.ExecuteAsync(null);
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        // A second client on the same DataDir plays a restart; its theme service must read back
        // "Dark", which shows the choice was saved. This client is disposed at the end of the
        // block.
        using (var restarted = await ClientHost.StartAsync(host.DataDir))
        {
            await restarted.Get<MacThemeService>().StartAsync();
            Assert.Equal("Dark", restarted.Get<MacThemeService>().GetSelectedThemeName());
        }
        // Resetting settings returns the theme choice to Auto.
        await settings.ResetSettingsCommand.ExecuteAsync(null);
        Assert.Equal("Auto", settings.SelectedTheme);

        // The access token is kept so that, after logout, the test can check that the server
        // refuses it.
        var token = host.Get<AuthSessionStore>().Current!.AccessToken;
        var logins = new List<AuthWindow>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler<AuthWindow>((w, _) => logins.Add(w));
        // The coordinator gets a desktop lifetime so it can open the AuthWindow after logout.
        host.Get<MacSessionCoordinator>().Attach(new ClassicDesktopStyleApplicationLifetime());
        // The command is started without awaiting it; the loop polls up to 100 times at 50 ms,
        // about 5 seconds, for the login window to open.
        _ = settings.LogoutEverywhereCommand.ExecuteAsync(null);
        for (var i = 0; i < 100 && logins.Count == 0; i++)
            await Task.Delay(50);
        Assert.Single(logins);
        Assert.False(host.Get<IAuthenticationService>().IsAuthenticated);
        using var oldDevice = new HttpClient { DefaultRequestHeaders = { Authorization = new("Bearer", token) } };
        // A request with the old token must get 401, which shows the logout reached the server and
        // not just this client.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await oldDevice.GetAsync(host.ApiUrl + "/api/account/me")).StatusCode);
    }

    /// <summary>
    /// A plain xUnit fact, because this test opens no window.
    /// </summary>
    [Fact] // check for updates: newer feed asks to open the download; equal says it is the latest
    public async Task Check_for_updates_offers_a_newer_version_and_reports_the_latest()
    {
        using var host = await ClientHost.StartAsync();
        await host.Get<SettingsViewModel>().CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("Доступна версия 1.1.0. Открыть страницу загрузки?", host.MessageBox.Shown.Single());
        // After the prompt, the download page from Updates:Url is opened exactly once.
        Assert.Equal(host.ApiUrl + "/download", host.Launcher.Opened.Single());

        // A separate server is started on a free port (port 0) whose feed announces 1.0.9. A
        // client pointed at its appcast must report the latest version and open nothing.
        await using var sameVersion = StubServer.Create(["--urls", "http://127.0.0.1:0", "--Stub:AppVersion=1.0.9"]);
        await sameVersion.StartAsync();
        using var client = await ClientHost.StartAsync(settings: new() { ["MacClient:SparkleFeedUrl"] = sameVersion.Urls.First() + "/appcast.xml" });
        await client.Get<SettingsViewModel>().CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("Установлена последняя версия", client.MessageBox.Shown.Single());
        Assert.Empty(client.Launcher.Opened);
    }

    /// <summary>Buys a plan through the client's API and marks it paid with the stub-only hook, as only a test may.</summary>
    private static async Task ActivatePlanAsync(ClientHost host, string planId)
    {
        // The purchase gets a fresh Guid string in "N" form, 32 hex digits without hyphens. The
        // returned InternalPaymentId is then marked paid, and EnsureSuccessStatusCode fails the
        // test if that call fails.
        var payment = await host.Get<ISubscriptionClient>().PurchaseAsync(planId, Guid.NewGuid().ToString("N"), default);
        using var http = new HttpClient();
        (await http.PostAsync($"{host.ApiUrl}/stub/payments/{payment.InternalPaymentId}/paid", null)).EnsureSuccessStatusCode();
    }

    private static async Task<bool> CanLogInAsync(ClientHost host, string email, string password)
    {
        using var http = new HttpClient();
        // Posts the email and password as JSON to the login endpoint; any non-success status gives
        // false. Each success opens a new session on the server.
        return (await http.PostAsync(host.ApiUrl + "/api/auth/login",
            new StringContent(JsonSerializer.Serialize(new { email, password }), System.Text.Encoding.UTF8, "application/json"))).IsSuccessStatusCode;
    }

    /// <summary>The account page as the user sees it, so its bindings run against the view model.</summary>
    private static IDisposable Show(SettingsViewModel settings)
    {
        // The view is shown in a real window so its bindings run against the view model; the
        // returned Closer closes that window.
        var window = new Window { Content = new SettingsView { DataContext = settings } };
        window.Show();
        return new Closer(window);
    }

    private sealed class Closer(Window window) : IDisposable
    {
        public void Dispose() => window.Close();
    }

    /// <summary>
    /// The user's browser: opens each payment page so its redirect reaches the client's loopback
    /// listener; with PayFirst the test's stub-only hook marks the payment paid before that.
    /// </summary>
    private sealed class Browser
    {
        /// <summary>
        /// Every payment URL the client opened, in order.
        /// </summary>
        public List<string> Pages { get; } = [];
        public bool PayFirst { get; set; }

        /// <summary>
        /// Reacts to each URL the launcher opens; URLs without "/pay/" in them, such as the legal
        /// links, are ignored.
        /// </summary>
        public Browser(ClientHost host) => host.Launcher.UrlOpened += url =>
        {
            if (!url.Contains("/pay/"))
                return;
            Pages.Add(url);
            // PayFirst is copied when the page opens, so changing it afterwards does not affect a
            // payment already in progress.
            var paid = PayFirst;
            // Runs on the thread pool without being awaited, so the launcher call returns at once
            // while the page is paid and loaded in the background.
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient();
                if (paid)
                    (await http.PostAsync($"{host.ApiUrl}/stub/payments/{new Uri(url).Segments[^1]}/paid", null)).EnsureSuccessStatusCode();
                await http.GetAsync(url);
            });
        };
    }

    /// <summary>The user at the legal consent window: ticks both boxes and continues, or cancels, in the given order.</summary>
    private sealed class ConsentAnswers : IDisposable
    {
        /// <summary>
        /// Answers for the consent windows, used in the order they open.
        /// </summary>
        private readonly Queue<bool> _answers;
        private readonly IDisposable _handler;
        public int Shown { get; private set; }

        public ConsentAnswers(params bool[] answers)
        {
            _answers = new Queue<bool>(answers);
            // The class handler fires for every LegalConsentWindow opened while this object lives.
            _handler = Window.WindowOpenedEvent.AddClassHandler<LegalConsentWindow>((window, _) =>
            {
                Shown++;
                // Once the queue is empty the answer is false, so the window is cancelled.
                var accept = _answers.Count > 0 && _answers.Dequeue();
                foreach (var box in window.GetLogicalDescendants().OfType<CheckBox>())
                    box.IsChecked = accept;
                var button = window.GetLogicalDescendants().OfType<Button>()
                    .Single(b => (string?)b.Content == (accept ? "Продолжить" : "Отмена"));
                // The test fails if the chosen button's command cannot run in the checkbox state
                // just set.
                Assert.True(button.Command!.CanExecute(null));
                // Posted to the UI thread, so the command runs after this opened-event handler
                // returns.
                Dispatcher.UIThread.Post(() => button.Command.Execute(null));
            });
        }

        /// <summary>
        /// Removes the class handler, so later windows are no longer answered.
        /// </summary>
        public void Dispose() => _handler.Dispose();
    }
}
