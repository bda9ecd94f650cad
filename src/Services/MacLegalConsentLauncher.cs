/*
 * Makes sure the user has accepted the current legal documents before continuing, showing a
 * consent window when needed. Document versions are refreshed first, so acceptance is checked
 * against the latest ones. Consent is recorded only after the user accepts, and the window is
 * modal over the main window when one exists.
 */
namespace ZenveVan.Mac.Services;

using ZENVEVAN.Core.Interfaces;
using ZenveVan.Mac.ViewModels;
using ZenveVan.Mac.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;

public sealed class MacLegalConsentLauncher
{
    private readonly ILegalConsentService _legal;
    private readonly IServiceScopeFactory _scopeFactory;

    public MacLegalConsentLauncher(ILegalConsentService legal, IServiceScopeFactory scopeFactory)
    {
        _legal = legal;
        _scopeFactory = scopeFactory;
    }

    public async Task<bool> EnsureAcceptedAsync()
    {
        await _legal.RefreshDocumentVersionsAsync();
        if (await _legal.IsCurrentConsentAcceptedAsync())
            return true;

        // The scope, and with it the view model, is disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var vm = scope.ServiceProvider.GetRequiredService<LegalConsentViewModel>();
        var tcs = new TaskCompletionSource<bool>();
        var window = new LegalConsentWindow { DataContext = vm };
        // Closing the window by its title bar counts as a refusal.
        window.Closed += (_, _) => tcs.TrySetResult(false);
        // The result is set before Close, so the Closed handler's false is ignored; the first
        // result set wins.
        vm.CloseRequested += accepted =>
        {
            tcs.TrySetResult(accepted);
            window.Close();
        };

        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            await window.ShowDialog(owner);
        else
            window.Show();

        var accepted = await tcs.Task;
        if (!accepted)
            return false;

        await _legal.RecordConsentAsync();
        return true;
    }
}
