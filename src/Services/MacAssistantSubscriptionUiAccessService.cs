/*
 * Turns subscription state into per-feature UI state for the assistant: whether a feature can run,
 * and which badge, status, usage line and subscribe button to show. Feature states come from a
 * case-insensitive cache that only RefreshFeatureAsync fills. That method asks the subscription
 * client for server-side access and falls back to an estimate built from local subscription state
 * and usage. GetFeatureState never writes to the cache, so a miss rebuilds the local estimate on
 * each call. Any subscription state change empties the cache and raises AccessChanged, as does
 * every refresh, so listeners re-read their states afterwards.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;

namespace ZenveVan.Mac.Services;

/// <summary>Cross-platform подписки ИИ-ассистента для Avalonia (Windows/macOS).</summary>
public sealed class MacAssistantSubscriptionUiAccessService : IAssistantSubscriptionUiAccess
{
    private readonly ISubscriptionClient _client;
    private readonly ISubscriptionStateService _state;
    /// <summary>
    /// Keys compare ignoring case, so "exam" and "Exam" share one entry, and entries live until the
    /// next subscription state change.
    /// </summary>
    private readonly Dictionary<string, AssistantSubscriptionUiState> _featureCache = new(StringComparer.OrdinalIgnoreCase);

    public MacAssistantSubscriptionUiAccessService(
        ISubscriptionClient client,
        ISubscriptionStateService state)
    {
        _client = client;
        _state = state;
        // Clearing before raising the event means listeners that re-read on AccessChanged get
        // states rebuilt from the new subscription state rather than stale cached ones.
        _state.StateChanged += (_, _) =>
        {
            _featureCache.Clear();
            AccessChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? AccessChanged;

    /// <summary>
    /// Gating applies only when subscriptions are enabled and the assistant requires one; otherwise
    /// every feature gets the ungated legacy state.
    /// </summary>
    public bool IsSubscriptionBillingActive =>
        _state.Current.SubscriptionsEnabled && _state.Current.AssistantRequireSubscription;

    public AssistantSubscriptionUiState GetFeatureState(string featureKey)
    {
        if (_featureCache.TryGetValue(featureKey, out var cached))
            return cached;
        return BuildFromLocalState(featureKey);
    }

    public async Task RefreshFeatureAsync(string featureKey, CancellationToken cancellationToken = default)
    {
        // With billing off the server is not asked at all, and the legacy state is cached so later
        // reads return it directly.
        if (!IsSubscriptionBillingActive)
        {
            _featureCache[featureKey] = LegacyState();
            AccessChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Keys outside the known task list have no server task, so they get the local estimate,
        // cached just like a server answer.
        if (!TryMapFeatureKey(featureKey, out var taskType))
        {
            _featureCache[featureKey] = BuildFromLocalState(featureKey);
            AccessChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Any failure of the access request, cancellation included, is swallowed and replaced by
        // the local estimate, so the cache always gets an entry. The await resumes on the caller's
        // (UI) thread, where the cache is read and cleared and listeners update bindings.
        try
        {
            var access = await _client.GetTaskAccessAsync(taskType, cancellationToken);
            _featureCache[featureKey] = MapAccess(access);
        }
        catch
        {
            _featureCache[featureKey] = BuildFromLocalState(featureKey);
        }

        AccessChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads through GetFeatureState, so it reflects the cache when filled and the local estimate
    /// otherwise; legacy and included states set no label here.
    /// </summary>
    public string GetSubscribeButtonLabel(string featureKey) =>
        GetFeatureState(featureKey).SubscribeButtonLabel;

    /// <summary>
    /// Builds the local estimate in three steps. No active subscription gives the paywall. A usage
    /// item for this key whose positive limit is used up gives the exhausted state. Anything else
    /// counts as included. Example: Used 5, Limit 5 gives exhausted; Used 3, Limit 5 gives included
    /// with the usage line "Использовано 3 из 5".
    /// </summary>
    private AssistantSubscriptionUiState BuildFromLocalState(string featureKey)
    {
        if (!IsSubscriptionBillingActive)
            return LegacyState();

        var sub = _state.Current;
        if (!sub.IsActive)
        {
            return new AssistantSubscriptionUiState
            {
                Mode = AssistantSubscriptionUiMode.NoSubscription,
                CanRun = false,
                ShowPaywall = true,
                SubscribeButtonLabel = "Оформить подписку"
            };
        }

        var usage = _state.Usage;
        // Usage may be null or may lack this key; then item is null and the feature is treated as
        // included, with no usage line and null counts.
        var item = usage?.Items.FirstOrDefault(i =>
            string.Equals(i.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase));

        // A zero or null limit means no cap here, so Used is never compared against it.
        if (item is { Limit: > 0 } && item.Used >= item.Limit)
        {
            return new AssistantSubscriptionUiState
            {
                Mode = AssistantSubscriptionUiMode.LimitExhausted,
                CanRun = false,
                ShowLimitExhausted = true,
                BadgeLabel = sub.BadgeLabel,
                StatusLine = "Лимит использования подписки исчерпан.",
                UsageLine = $"Использовано {item.Used} из {item.Limit}",
                SubscribeButtonLabel = "Перейти на Student+",
                RenewDate = sub.CurrentPeriodEnd ?? sub.NextBillingAt,
                Used = item.Used,
                Limit = item.Limit
            };
        }

        var statusLine = string.Concat("✓ Входит в подписку ", sub.BadgeLabel);
        var usageLine = item is { Limit: > 0 }
            ? $"Использовано {item.Used} из {item.Limit}"
            : string.Empty;

        // The renewal date prefers the current period end and falls back to the next billing date.
        return new AssistantSubscriptionUiState
        {
            Mode = AssistantSubscriptionUiMode.IncludedInSubscription,
            CanRun = true,
            ShowIncludedBadge = true,
            BadgeLabel = sub.BadgeLabel,
            StatusLine = statusLine,
            UsageLine = usageLine,
            RenewDate = sub.CurrentPeriodEnd ?? sub.NextBillingAt,
            Used = item?.Used,
            Limit = item?.Limit
        };
    }

    /// <summary>
    /// Only a denied answer with the reason "subscription_limit_reached" yields the exhausted
    /// state. Every other denial, whatever its reason, yields the paywall. A missing plan label
    /// becomes an empty badge.
    /// </summary>
    private static AssistantSubscriptionUiState MapAccess(ZENVEVAN.Core.DTO.Subscriptions.AssistantTaskAccessDto access)
    {
        if (!access.Allowed && access.Reason == "subscription_limit_reached")
        {
            return new AssistantSubscriptionUiState
            {
                Mode = AssistantSubscriptionUiMode.LimitExhausted,
                CanRun = false,
                ShowLimitExhausted = true,
                BadgeLabel = access.PlanLabel ?? string.Empty,
                StatusLine = "Лимит использования подписки исчерпан.",
                UsageLine = access.Limit.HasValue && access.Used.HasValue
                    ? $"Использовано {access.Used} из {access.Limit}"
                    : string.Empty,
                SubscribeButtonLabel = "Перейти на Student+",
                RenewDate = access.RenewDate,
                Used = access.Used,
                Limit = access.Limit
            };
        }

        if (!access.Allowed)
        {
            return new AssistantSubscriptionUiState
            {
                Mode = AssistantSubscriptionUiMode.NoSubscription,
                CanRun = false,
                ShowPaywall = true,
                SubscribeButtonLabel = "Оформить подписку",
                RenewDate = access.RenewDate
            };
        }

        // The usage line prefers exact counts, then the remaining quota, and is otherwise empty.
        // Example: Limit null with RemainingQuota 12 gives the remaining-requests line with 12;
        // Used 4 with Limit 10 gives the "4 из 10" line even when a quota is also sent.
        var usageLine = access.Limit.HasValue && access.Used.HasValue
            ? $"Использовано {access.Used} из {access.Limit}"
            : access.RemainingQuota.HasValue
                ? $"Осталось запросов в этом месяце: {access.RemainingQuota}"
                : string.Empty;

        return new AssistantSubscriptionUiState
        {
            Mode = AssistantSubscriptionUiMode.IncludedInSubscription,
            CanRun = true,
            ShowIncludedBadge = true,
            BadgeLabel = access.PlanLabel ?? string.Empty,
            StatusLine = string.IsNullOrWhiteSpace(access.PlanLabel)
                ? "✓ Входит в подписку"
                : "✓ Входит в подписку " + access.PlanLabel,
            UsageLine = usageLine,
            RenewDate = access.RenewDate,
            Used = access.Used,
            Limit = access.Limit
        };
    }

    /// <summary>
    /// In the ungated state the feature may run, and no badge, paywall or labels are set.
    /// </summary>
    private static AssistantSubscriptionUiState LegacyState() => new()
    {
        Mode = AssistantSubscriptionUiMode.LegacyNoGating,
        CanRun = true
    };

    /// <summary>
    /// Always assigns taskType, using Unknown for unlisted keys, and returns true only for the nine
    /// listed keys. Matching is exact and case-sensitive, so the switch and the returned set must
    /// list the same keys.
    /// </summary>
    private static bool TryMapFeatureKey(string featureKey, out AssistantTaskType taskType)
    {
        taskType = featureKey switch
        {
            "DocumentAnalysis" => AssistantTaskType.DocumentAnalysis,
            "DefensePrep" => AssistantTaskType.DefensePrep,
            "Practice" => AssistantTaskType.PracticePack,
            "Exam" => AssistantTaskType.Exam,
            "Resume" => AssistantTaskType.Resume,
            "Interview" => AssistantTaskType.Interview,
            "Presentation" => AssistantTaskType.Presentation,
            "KnowledgeBase" => AssistantTaskType.KnowledgeBase,
            "Mentor" => AssistantTaskType.Mentor,
            _ => AssistantTaskType.Unknown
        };

        return featureKey is "DocumentAnalysis" or "DefensePrep" or "Practice" or "Exam"
            or "Resume" or "Mentor" or "Interview" or "Presentation" or "KnowledgeBase";
    }
}
