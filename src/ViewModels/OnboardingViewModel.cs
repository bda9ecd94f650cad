/*
 * Steps the user through a fixed list of onboarding screens, with CurrentIndex as the only mutable
 * state. The derived properties are recomputed from the index and announced whenever it changes.
 * Next advances the index or, on the last step, raises Finished; Skip raises Finished at once, and
 * the host reacts to that event.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public sealed class OnboardingStepViewModel
{
    public OnboardingStepViewModel(string title, string description, string emoji)
    {
        Title = title;
        Description = description;
        Emoji = emoji;
    }

    public string Title { get; }
    public string Description { get; }
    public string Emoji { get; }
}

public partial class OnboardingViewModel : ViewModelBase
{
    /// <summary>
    /// There are five steps, and CurrentStep indexes this list directly, so CurrentIndex must stay
    /// between 0 and 4.
    /// </summary>
    private readonly IReadOnlyList<OnboardingStepViewModel> _steps =
    [
        new("Добро пожаловать", "ZenveVan — ИИ-помощник для студентов: работы, защита, практика, карьера и наставник.", "👋"),
        new("Данные студента", "Заполните ФИО, группу и тему — они попадут на титульный лист.", "📝"),
        new("Помощник", "Анализ документов, подготовка к защите, резюме и база знаний — в боковом меню.", "🤖"),
        new("Баллы", "ИИ-операции списывают баллы. Пополните баланс через ЮKassa в один клик.", "💳"),
        new("Экспорт", "Сохраните результат в DOCX или Markdown и откройте в Word.", "📄")
    ];

    public event Action? Finished;

    [ObservableProperty]
    private int _currentIndex;

    public IReadOnlyList<OnboardingStepViewModel> Steps => _steps;

    public OnboardingStepViewModel CurrentStep => _steps[CurrentIndex];
    /// <summary>
    /// For example, index 0 gives "1 / 5".
    /// </summary>
    public string StepIndicator => $"{CurrentIndex + 1} / {_steps.Count}";
    public bool IsLastStep => CurrentIndex >= _steps.Count - 1;
    public bool CanGoBack => CurrentIndex > 0;

    /// <summary>
    /// The derived properties have no backing fields, so the view learns of their changes only
    /// through these manual notifications.
    /// </summary>
    partial void OnCurrentIndexChanged(int value)
    {
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(StepIndicator));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(CanGoBack));
    }

    [RelayCommand]
    private void Next()
    {
        // On the last step Next does not increment, which keeps the index in range. It raises
        // Finished again each time it is pressed there.
        if (IsLastStep)
            Finished?.Invoke();
        else
            CurrentIndex++;
    }

    [RelayCommand]
    private void Back()
    {
        // The guard keeps the index from going below zero if Back is invoked on the first step.
        if (CurrentIndex > 0)
            CurrentIndex--;
    }

    [RelayCommand]
    private void Skip() => Finished?.Invoke();
}
