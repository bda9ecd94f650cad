/*
 * Holds one interview chat message, with a role defaulting to assistant, its text and an optional
 * reference answer, each exposed as a generated notifying property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenveVan.Mac.ViewModels;

public partial class InterviewMessageItem : ViewModelBase
{
    [ObservableProperty]
    private string _role = "assistant";

    [ObservableProperty]
    private string _text = string.Empty;

    [ObservableProperty]
    private string? _referenceAnswer;

    /// <summary>
    /// A null, empty or whitespace-only reference answer counts as absent.
    /// </summary>
    public bool HasReferenceAnswer => !string.IsNullOrWhiteSpace(ReferenceAnswer);
}
