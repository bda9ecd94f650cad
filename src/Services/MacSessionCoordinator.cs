/*
 * Drives which top-level window the desktop app shows for the session. Attach must supply the
 * desktop lifetime before StartAsync, which either restores a session and opens the main shell or
 * shows the login window. ShowAuthAsync and ShowMainShellAsync lead into each other: a completed
 * login opens the shell, and a shell that fails to open logs out and returns to login. Each swap
 * sets the new window as MainWindow before closing the old one. Opening the shell syncs server
 * state, then schedules the update check, then runs the onboarding and campaign-choice dialogs in
 * that order.
 */
using System.Collections.Generic;
using ZenveVan.Mac.ViewModels;
using ZenveVan.Mac.Views;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Services;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.Services;

public sealed class MacSessionCoordinator
{
    private readonly IServiceProvider _services;
    private readonly ILogger<MacSessionCoordinator> _logger;
    /// <summary>
    /// Set only by Attach. StartAsync throws without it, while the Show methods silently return.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _desktop;

    public MacSessionCoordinator(IServiceProvider services, ILogger<MacSessionCoordinator> logger)
    {
        _services = services;
        _logger = logger;
    }

    public void Attach(IClassicDesktopStyleApplicationLifetime desktop) => _desktop = desktop;

    public async Task StartAsync()
    {
        if (_desktop is null)
            throw new InvalidOperationException("Desktop lifetime not attached.");

        if (await TryRestoreSessionAsync())
            await ShowMainShellAsync();
        else
            await ShowAuthAsync();
    }

    public async Task LogoutAsync()
    {
        try
        {
            // Failure here is logged at debug level only, so logout always continues. The await
            // stays on the UI thread, where the login window is then created.
            await _services.GetRequiredService<ClientSessionNotifications>().StopAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to stop session notifications on logout");
        }

        try
        {
            // Only when the server call fails is the local session cleared here; either way the
            // login window follows.
            await _services.GetRequiredService<IAccountLifecycleClient>().ServerLogoutAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Server logout failed; clearing local session.");
            await _services.GetRequiredService<IAuthenticationService>().LogoutAsync();
        }

        await ShowAuthAsync();
    }

    /// <summary>
    /// There are three outcomes. A restored persisted session returns true and records a login
    /// event. A session that is not authenticated returns false. An authenticated user who fails
    /// validation is logged out and the method returns false.
    /// </summary>
    private async Task<bool> TryRestoreSessionAsync()
    {
        var auth = _services.GetRequiredService<IAuthenticationService>();
        if (await auth.TryRestorePersistedSessionAsync())
        {
            // The analytics task is discarded so tracking never delays startup.
            _ = _services.GetRequiredService<IProductAnalyticsTracker>()
                .TrackAsync("login", new Dictionary<string, string> { ["method"] = "restore", ["client"] = "avalonia" });
            return true;
        }

        if (!auth.IsAuthenticated)
            return false;

        if (!await auth.ValidateCurrentUserAsync())
        {
            await auth.LogoutAsync();
            return false;
        }

        return true;
    }

    private async Task ShowAuthAsync()
    {
        if (_desktop is null)
            return;

        var vm = _services.GetRequiredService<AuthViewModel>();
        var window = new AuthWindow { DataContext = vm };
        var tcs = new TaskCompletionSource<bool>();

        // Each handler detaches both handlers. A later login on the same view model instance
        // therefore does not run this call's handlers.
        void OnAuthenticated()
        {
            vm.Authenticated -= OnAuthenticated;
            vm.Cancelled -= OnCancelled;
            tcs.TrySetResult(true);
        }

        void OnCancelled()
        {
            vm.Authenticated -= OnAuthenticated;
            vm.Cancelled -= OnCancelled;
            tcs.TrySetResult(false);
        }

        vm.Authenticated += OnAuthenticated;
        vm.Cancelled += OnCancelled;

        // The new window is made the main window before the old one is closed. Under Avalonia's
        // OnMainWindowClose shutdown mode, closing the current main window would end the app.
        var previousMain = _desktop.MainWindow;
        _desktop.MainWindow = window;
        window.Show();
        if (previousMain is not null && !ReferenceEquals(previousMain, window))
        {
            previousMain.Hide();
            previousMain.Close();
        }

        // Cancelling the login shuts the application down instead of returning to a previous
        // window.
        if (!await tcs.Task.ConfigureAwait(true))
        {
            _desktop.Shutdown();
            return;
        }

        // Guards against an Authenticated event that left no session; this is treated the same as
        // a cancel.
        if (!_services.GetRequiredService<IAuthenticationService>().IsAuthenticated)
        {
            _logger.LogWarning("Auth completed but session is not authenticated");
            _desktop.Shutdown();
            return;
        }

        await ShowMainShellAsync().ConfigureAwait(true);
    }

    private async Task ShowMainShellAsync()
    {
        if (_desktop is null)
            return;

        try
        {
            // Each sync has its own try block, so one failing sync is logged and the rest still
            // run.
            try
            {
                await _services.GetRequiredService<ILegalConsentService>().SyncFromServerAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Legal consent sync failed");
            }

            try
            {
                await _services.GetRequiredService<IAssistantFeatureSyncService>().SyncFromServerAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Assistant feature sync failed");
            }

            try
            {
                await _services.GetRequiredService<ISubscriptionStateService>().SyncAfterLoginAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Subscription sync failed");
            }

            // Navigation is refreshed after the feature sync above, so it reflects the synced
            // state. The shell is initialized before its window exists.
            var shell = _services.GetRequiredService<MainShellViewModel>();
            shell.RefreshAssistantNavigation();
            await shell.InitializeAsync().ConfigureAwait(true);
            var window = new MainWindow { DataContext = shell };
            window.AttachNotifications(
                _services.GetRequiredService<IInAppToastService>(),
                _services.GetRequiredService<ClientSessionNotifications>());
            var previousMain = _desktop.MainWindow;
            _desktop.MainWindow = window;
            window.Show();

            if (previousMain is not null && !ReferenceEquals(previousMain, window))
            {
                previousMain.Hide();
                previousMain.Close();
            }

            // The update check is only scheduled here and does not delay the dialogs that follow.
            _services.GetRequiredService<IAutoUpdateService>().ScheduleCheckOnStartup();
            // Both dialogs are modal over the new main window and run one after the other.
            await ShowOnboardingIfNeededAsync(window);
            await ShowCampaignChoiceIfNeededAsync(window);
        }
        catch (Exception ex)
        {
            // Catches failures from shell setup and from both dialogs. Recovery logs out and
            // re-enters ShowAuthAsync, which can lead back here after the next login.
            _logger.LogError(ex, "Failed to open main shell after authentication");
            _services.GetRequiredService<IUserNotificationService>().ShowError(
                "Не удалось открыть главное окно: " + ex.Message);
            await _services.GetRequiredService<IAuthenticationService>().LogoutAsync();
            await ShowAuthAsync();
        }
    }

    private async Task ShowOnboardingIfNeededAsync(Window owner)
    {
        var onboardingService = _services.GetRequiredService<IOnboardingService>();
        if (!await onboardingService.ShouldShowAsync().ConfigureAwait(true))
            return;

        var vm = _services.GetRequiredService<OnboardingViewModel>();
        var dialog = new OnboardingWindow(vm);
        await dialog.ShowDialog(owner);
        // Marked completed after the dialog closes, whichever way it was closed.
        await onboardingService.MarkCompletedAsync().ConfigureAwait(true);
    }

    private async Task ShowCampaignChoiceIfNeededAsync(Window owner)
    {
        var choiceService = _services.GetRequiredService<ICampaignChoiceService>();
        if (!await choiceService.ShouldShowAsync().ConfigureAwait(true))
            return;

        // Both locals are written by the ChoiceCompleted handler and read after the modal dialog
        // returns.
        AppRoute? selectedRoute = null;
        var choiceMade = false;

        var vm = _services.GetRequiredService<CampaignChoiceViewModel>();
        vm.ChoiceCompleted += (route, choiceKey) =>
        {
            choiceMade = true;
            selectedRoute = route;
            _ = _services.GetRequiredService<IProductAnalyticsTracker>()
                .TrackAsync("campaign_choice", new Dictionary<string, string>
                {
                    ["choice"] = choiceKey,
                    ["client"] = "avalonia",
                });
        };

        var dialog = new CampaignChoiceWindow(vm);
        // Subscribed after the recording handler, so the choice is stored before the window
        // closes. If the window is closed without a choice, choiceMade stays false and nothing is
        // marked completed.
        vm.ChoiceCompleted += (_, _) => dialog.Close();
        await dialog.ShowDialog(owner);

        if (!choiceMade)
            return;

        await choiceService.MarkCompletedAsync().ConfigureAwait(true);

        // A choice can complete without a route, in which case no navigation is requested.
        if (selectedRoute.HasValue)
            _services.GetRequiredService<AssistantNavigationState>().RequestNavigate(selectedRoute.Value);
    }
}
