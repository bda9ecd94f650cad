/*
 * Lets the user send a moderation message and view the history of their own messages and
 * suggestions, with the client fingerprint identifying them to the server. SendAsync sanitizes and
 * submits the text, clears the input on success, then calls LoadFeedbackAsync. LoadFeedbackAsync
 * fetches the history, rebuilds HistoryItems from both lists, sorts them newest first, updates
 * HistoryHint and marks replies as seen. IsLoadingHistory stays true for the whole load and is
 * reset in every case.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class ModerationViewModel : ViewModelBase
{
    private readonly ISuggestionSubmitClient _submit;
    private readonly IClientFingerprintService _fingerprint;
    private readonly IUserNotificationService _notifications;
    private readonly IModerationReplyNotificationTracker _replyTracker;

    public ObservableCollection<FeedbackHistoryItem> HistoryItems { get; } = new();
    public ModerationMessageType[] MessageTypes { get; } = Enum.GetValues<ModerationMessageType>();

    [ObservableProperty]
    private string _messageText = string.Empty;

    [ObservableProperty]
    private ModerationMessageType _selectedType = ModerationMessageType.Feedback;

    [ObservableProperty]
    private bool _isLoadingHistory;

    [ObservableProperty]
    private string _historyHint = "Загрузка истории…";

    public ModerationViewModel(
        ISuggestionSubmitClient submit,
        IClientFingerprintService fingerprint,
        IUserNotificationService notifications,
        IModerationReplyNotificationTracker replyTracker)
    {
        _submit = submit;
        _fingerprint = fingerprint;
        _notifications = notifications;
        _replyTracker = replyTracker;
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        // Sanitizing runs before the blank check, so text that is empty after sanitizing gets a
        // warning and is never sent.
        var text = InputSanitizer.SanitizeModerationMessage(MessageText);
        if (string.IsNullOrWhiteSpace(text))
        {
            _notifications.ShowWarning("Введите текст сообщения.");
            return;
        }

        try
        {
            // ToString(3) yields major.minor.build, and AppVersion is null if the assembly has no
            // version. Any exception from the submit is shown through its message, and MessageText
            // keeps the text so the user can retry.
            await _submit.SubmitMessageAsync(new SubmitModerationMessageRequest
            {
                Message = text,
                Type = SelectedType.ToString(),
                UserFingerprint = _fingerprint.GetFingerprint(),
                AppVersion = typeof(App).Assembly.GetName().Version?.ToString(3)
            });

            // The input is cleared only after the submit succeeds.
            MessageText = string.Empty;
            _notifications.ShowInfo("Сообщение отправлено.");
            // LoadFeedbackAsync catches its own failures and reports them through HistoryHint, so
            // a failed reload does not show the error notification below.
            await LoadFeedbackAsync();
        }
        catch (Exception ex)
        {
            _notifications.ShowError(ex.Message);
        }
    }

    [RelayCommand]
    private Task RefreshHistoryAsync() => LoadFeedbackAsync();

    public async Task LoadFeedbackAsync()
    {
        IsLoadingHistory = true;
        try
        {
            var fingerprint = _fingerprint.GetFingerprint();
            var data = await _submit.GetUserFeedbackAsync(fingerprint);
            // The list is cleared only after the fetch succeeds, so a network failure leaves the
            // previous history visible.
            HistoryItems.Clear();

            foreach (var message in data.Messages)
            {
                HistoryItems.Add(new FeedbackHistoryItem
                {
                    Title = $"Сообщение · {FormatMessageType(message.Type)}",
                    Body = message.Message,
                    Reply = message.ModeratorReply,
                    StatusLabel = FormatMessageStatus(message.Status, message.ModeratorReply),
                    SortDate = message.RepliedAt ?? message.CreatedAt
                });
            }

            foreach (var suggestion in data.Suggestions)
            {
                // Any Kind other than exactly "Teacher" is shown as a work type.
                var kind = suggestion.Kind == "Teacher" ? "Преподаватель" : "Тип работы";
                HistoryItems.Add(new FeedbackHistoryItem
                {
                    Title = $"{kind}: {suggestion.Title}",
                    Body = FormatSuggestionStatus(suggestion.Status),
                    Reply = suggestion.ReviewerComment,
                    StatusLabel = FormatSuggestionStatus(suggestion.Status),
                    SortDate = suggestion.ReviewedAt ?? suggestion.CreatedAt
                });
            }

            // Items are added in two groups, messages then suggestions, so they are re-sorted
            // together. ToList materializes the lazy ordering before Clear empties the source. For
            // example, a message created on day 1 and replied on day 5 sorts above a suggestion
            // created on day 3.
            var sorted = HistoryItems.OrderByDescending(x => x.SortDate).ToList();
            HistoryItems.Clear();
            foreach (var item in sorted)
                HistoryItems.Add(item);

            HistoryHint = HistoryItems.Count == 0
                ? "Пока нет ответов модерации. Отправьте сообщение — ответ появится здесь."
                : $"Записей: {HistoryItems.Count}. Ответы модератора отображаются ниже.";

            // Replies are marked seen only after a successful load. If this call throws, the catch
            // replaces the hint with the failure text even though the list is already filled.
            await _replyTracker.MarkAllAsSeenAsync();
        }
        catch
        {
            HistoryHint = "Не удалось загрузить историю. Проверьте подключение.";
        }
        finally
        {
            IsLoadingHistory = false;
        }
    }

    private static string FormatMessageType(string type) => type switch
    {
        "Bug" => "Ошибка",
        "Suggestion" => "Предложение",
        "Feedback" => "Отзыв",
        "ModerationRequest" => "Запрос",
        _ => type
    };

    /// <summary>
    /// A Resolved status is labelled by whether a non-blank reply exists. Unknown statuses here and
    /// in the other formatters pass through unchanged.
    /// </summary>
    private static string FormatMessageStatus(string status, string? reply) => status switch
    {
        "Resolved" when !string.IsNullOrWhiteSpace(reply) => "Есть ответ модератора",
        "Resolved" => "Обработано",
        "Deferred" => "Отложено модератором",
        "Archived" => "В архиве",
        "New" => "Ожидает ответа",
        _ => status
    };

    private static string FormatSuggestionStatus(string status) => status switch
    {
        "Approved" => "Одобрено",
        "Rejected" => "Отклонено",
        "Merged" => "Объединено",
        "Duplicate" => "Дубликат",
        "Expired" => "Истекло",
        "Pending" => "На модерации",
        _ => status
    };
}
