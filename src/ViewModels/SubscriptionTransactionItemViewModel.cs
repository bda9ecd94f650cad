/*
 * Wraps a subscription transaction record for display, turning its type code into a Russian label
 * and its amount into a rouble string.
 */
using System;
using ZENVEVAN.Core.DTO.Subscriptions;

namespace ZenveVan.Mac.ViewModels;

public sealed class SubscriptionTransactionItemViewModel
{
    public SubscriptionTransactionItemViewModel(SubscriptionTransactionDto dto)
    {
        Id = dto.Id;
        TypeLabel = FormatType(dto.Type);
        // Blank or missing details fall back to the type label, so the row never shows empty text.
        Details = string.IsNullOrWhiteSpace(dto.Details) ? FormatType(dto.Type) : dto.Details;
        AmountRub = dto.AmountRub;
        CreatedAt = dto.CreatedAt;
    }

    public long Id { get; }

    public string TypeLabel { get; }

    public string Details { get; }

    public decimal? AmountRub { get; }

    public DateTime CreatedAt { get; }

    /// <summary>
    /// Format "0" drops the fraction, so 299.4 gives "299 ₽"; a null amount shows a dash.
    /// </summary>
    public string AmountLabel => AmountRub is null ? "—" : $"{AmountRub:0} ₽";

    private static string FormatType(string type) =>
        type.ToLowerInvariant() switch
        {
            "started" => "Оформление",
            "renewed" => "Продление",
            "cancelled" => "Отмена",
            "expired" => "Истечение",
            "planchanged" => "Смена плана",
            "bonusballotscredited" => "Бонусные баллы",
            "renewalfailed" => "Ошибка продления",
            _ => type
        };
}
