/*
 * Carries the access state of one assistant feature as init-only values, so a state is built whole
 * once and only read afterwards; the count and date fields are nullable and stay null when not
 * set.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Состояние доступа к одной функции ассистента для отображения.</summary>
public sealed class AssistantSubscriptionUiState
{
    public AssistantSubscriptionUiMode Mode { get; init; }

    public bool CanRun { get; init; }

    public bool ShowPaywall { get; init; }

    public bool ShowLimitExhausted { get; init; }

    public bool ShowIncludedBadge { get; init; }

    public string BadgeLabel { get; init; } = string.Empty;

    public string StatusLine { get; init; } = string.Empty;

    public string UsageLine { get; init; } = string.Empty;

    /// <summary>
    /// Has a fixed default, so a state built without this value still has button text.
    /// </summary>
    public string SubscribeButtonLabel { get; init; } = "Оформить подписку";

    public DateTime? RenewDate { get; init; }

    public int? Used { get; init; }

    public int? Limit { get; init; }
}
