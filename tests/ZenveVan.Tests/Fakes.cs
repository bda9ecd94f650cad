/*
 * Test doubles for the dialog, launcher and message-box services let the view models run with no
 * user present. A test queues or presets each answer beforehand. Every request the code makes is
 * appended to a public list, in call order, so the test can check afterwards what was asked for or
 * shown.
 */
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.Tests;

/// <summary>The user's file dialogs: answers queued by the test, requests recorded.</summary>
public sealed class FakeDialogs : IDialogService
{
    /// <summary>
    /// Each open-dialog call takes the next queued answer. A queued null and an empty queue both
    /// come back as null, the same result as a dialog the user closed.
    /// </summary>
    public Queue<string[]?> OpenAnswers { get; } = new();
    /// <summary>
    /// Works the same way as OpenAnswers, but for save dialogs: one queued path per save, in the
    /// order the code asks.
    /// </summary>
    public Queue<string?> SaveAnswers { get; } = new();
    /// <summary>
    /// Holds the filters of both dialog kinds in one list. An empty list lets a test show that no
    /// dialog was opened at all.
    /// </summary>
    public List<string> Filters { get; } = [];

    public Task<string[]?> OpenFileDialogAsync(string filter, bool allowMultiple = false, CancellationToken cancellationToken = default)
    {
        Filters.Add(filter);
        return Task.FromResult(OpenAnswers.Count > 0 ? OpenAnswers.Dequeue() : null);
    }

    public Task<string?> SaveFileDialogAsync(string filter, string defaultFileName, CancellationToken cancellationToken = default)
    {
        Filters.Add(filter);
        return Task.FromResult(SaveAnswers.Count > 0 ? SaveAnswers.Dequeue() : null);
    }
}

/// <summary>The system opener: records what would be opened.</summary>
public sealed class FakeLauncher : ISafeLauncherService
{
    public List<string> Opened { get; } = [];

    /// <summary>
    /// Raised only by OpenUrl, after the URL is recorded. The two file-opening methods record the
    /// path without raising it.
    /// </summary>
    public event Action<string>? UrlOpened;

    public void OpenUrl(string url)
    {
        Opened.Add(url);
        UrlOpened?.Invoke(url);
    }

    public void OpenLocalFile(string path) => Opened.Add(path);

    public void OpenUserFile(string path) => Opened.Add(path);
}

/// <summary>The user's answers to message boxes; every shown text is recorded.</summary>
public sealed class FakeMessageBox : IMessageBoxService
{
    /// <summary>
    /// Returned by both confirmation methods on every call until the test changes it. It starts as
    /// true, so confirmations are accepted unless a test says otherwise.
    /// </summary>
    public bool Answer { get; set; } = true;
    /// <summary>
    /// Keeps every kind of message in one list and drops the captions, so tests match on the
    /// message text alone.
    /// </summary>
    public List<string> Shown { get; } = [];

    public void ShowInfo(string message, string? caption = null) => Shown.Add(message);
    public void ShowSuccess(string message, string? caption = null) => Shown.Add(message);
    public void ShowWarning(string message, string? caption = null) => Shown.Add(message);
    public void ShowError(string message, string? caption = null) => Shown.Add(message);

    public bool ShowConfirmation(string message, string? caption = null)
    {
        Shown.Add(message);
        return Answer;
    }

    public Task<bool> ShowConfirmationAsync(string message, string? caption = null)
    {
        Shown.Add(message);
        return Task.FromResult(Answer);
    }
}
