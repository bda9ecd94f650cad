namespace ZENVEVAN.Core.Navigation;

/// <summary>Запросы перехода между разделами и данные, передаваемые при переходе.</summary>
public sealed class AssistantNavigationState
{
    public event Action<AppRoute>? NavigateRequested;

    /// <summary>Сессия анализа, из которой открыта подготовка к защите.</summary>
    public Guid? DefenseSourceSessionId { get; private set; }

    public void RequestNavigate(AppRoute route) => NavigateRequested?.Invoke(route);

    public void OpenDefenseFromAnalysis(Guid sessionId)
    {
        DefenseSourceSessionId = sessionId;
        RequestNavigate(AppRoute.DefensePrep);
    }

    public void ClearDefenseSource() => DefenseSourceSessionId = null;
}
