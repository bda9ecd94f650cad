/*
 * Holds the state of a consent dialog: Continue stays disabled until both the offer and the
 * privacy boxes are ticked. The links open each document through the browser service, and Continue
 * or Cancel report the outcome to the view through CloseRequested.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;

namespace ZenveVan.Mac.ViewModels;

public partial class LegalConsentViewModel : ViewModelBase
{
    private readonly ILegalDocumentBrowser _browser;
    private readonly LegalUrlsOptions _options;

    /// <summary>
    /// Each checkbox change re-evaluates Continue.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private bool _acceptOffer;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private bool _acceptPrivacy;

    public LegalConsentViewModel(ILegalDocumentBrowser browser, LegalUrlsOptions options)
    {
        _browser = browser;
        _options = options;
    }

    public string VersionLabel => _options.VersionLabel;

    public string IntroText =>
        "Для покупки баллов примите оферту и политику обработки персональных данных.";

    public bool CanContinue => AcceptOffer && AcceptPrivacy;

    /// <summary>
    /// Carries true from Continue and false from Cancel; with no subscriber, nothing happens.
    /// </summary>
    public event Action<bool>? CloseRequested;

    [RelayCommand]
    private void OpenOffer() => _browser.OpenOffer();

    [RelayCommand]
    private void OpenPrivacy() => _browser.OpenPrivacy();

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private void Continue() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
