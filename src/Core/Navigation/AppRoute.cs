/*
 * Lists the sections of the main window that a navigation request can name, one value per section.
 */
namespace ZENVEVAN.Core.Navigation;

/// <summary>Разделы главного окна.</summary>
public enum AppRoute
{
    Home,
    Generation,
    History,
    Ballot,
    Feedback,
    Settings,
    Dictionaries,
    DocumentAnalysis,
    DefensePrep,
    PracticePack,
    Exam,
    Resume,
    Interview,
    Presentation,
    KnowledgeBase,
    Mentor
}
