/*
 * Opens every main-window page and every standalone window under the application's own styles and
 * checks that each renders. Pages are reached through the shell's NavigateCommand by route names
 * in mixed letter case. Each is found by exact view type among effectively visible descendants of
 * the main window. The assistant placeholder is set directly on CurrentPage. Windows are shown and
 * closed one by one, and a synchronous confirmation is answered by a click posted when its window
 * opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using ZenveVan.Mac.Services;
using ZenveVan.Mac.ViewModels;
using ZenveVan.Mac.Views;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;

namespace ZenveVan.Tests;

/// <summary>Views: every window and page opens with the application's styles and resources, bound to its view model.</summary>
public class ViewsTests
{
    [AvaloniaFact]
    public async Task EveryPageOfTheMainWindow_AndEveryWindow_Opens()
    {
        using var host = await ClientHost.StartAsync();
        var (shell, main) = await host.ShowMainWindowAsync();

        (string Route, Type View)[] pages =
        [
            ("Home", typeof(HomeView)), ("history", typeof(HistoryHubView)), ("dictionaries", typeof(DictionariesView)),
            ("feedback", typeof(ModerationView)), ("settings", typeof(SettingsView)), ("generation", typeof(GenerationView)),
            ("DocumentAnalysis", typeof(DocumentAnalysisView)), ("DefensePrep", typeof(DefensePrepView)),
            ("PracticePack", typeof(PracticeWizardView)), ("Resume", typeof(ResumeSplitView)),
            ("Interview", typeof(InterviewChatView)), ("Exam", typeof(ExamHubView)),
            ("Presentation", typeof(PresentationWizardView)), ("KnowledgeBase", typeof(KnowledgeBaseView)),
            ("Mentor", typeof(MentorChatView))
        ];
        // Each navigation is awaited and the dispatcher pumped so the new page's view is built
        // before Shows looks for it.
        foreach (var (route, view) in pages)
        {
            await shell.NavigateCommand.ExecuteAsync(route);
            Dispatcher.UIThread.RunJobs();
            Assert.True(Shows(main, view), $"{route}: {view.Name} is not shown");
        }
        // The placeholder is not in the route list, so it is assigned to CurrentPage directly.
        shell.CurrentPage = host.Get<AssistantPlaceholderViewModel>();
        Dispatcher.UIThread.RunJobs();
        Assert.True(Shows(main, typeof(AssistantPlaceholderView)));

        // Some windows take their view model through the constructor, others through DataContext;
        // the purchase window gets the ballot packages and an empty second list.
        Window[] windows =
        [
            new AuthWindow { DataContext = host.Get<AuthViewModel>() },
            new OnboardingWindow(host.Get<OnboardingViewModel>()),
            new CampaignChoiceWindow(host.Get<CampaignChoiceViewModel>()),
            new LegalConsentWindow { DataContext = host.Get<LegalConsentViewModel>() },
            new BallotPurchaseWindow(shell.Ballot.Packages, [], host.Get<LegalUrlsOptions>()),
            new BallotHistoryWindow { DataContext = shell.Ballot }
        ];
        // Each window is shown, checked visible and closed before the next one opens.
        foreach (var window in windows)
        {
            window.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.True(window.IsVisible, window.GetType().Name);
            window.Close();
        }

        // A confirmation asked synchronously on the UI thread shows its window and returns the answer clicked there.
        using (Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Dispatcher.UIThread.Post(() =>
                   w.GetVisualDescendants().OfType<Button>().First(b => "Да".Equals(b.Content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)))))
            Assert.True(new MacMessageBoxService().ShowConfirmation("Доступна версия 1.1.0. Открыть страницу загрузки?"));
        // Closed last; the click handler was already removed when the using block ended.
        main.Close();
    }

    /// <summary>
    /// Matches the exact type, not subclasses, and counts a view only when it and all its ancestors
    /// are visible.
    /// </summary>
    private static bool Shows(Window window, Type view) =>
        window.GetVisualDescendants().Any(v => v.GetType() == view && v is Visual { IsEffectivelyVisible: true });
}
