/*
 * Presents one feature's usage against its limit, treating a limit of zero or less as no limit.
 */
using System;
using ZENVEVAN.Core.DTO.Subscriptions;

namespace ZenveVan.Mac.ViewModels;

public sealed class SubscriptionUsageItemViewModel
{
    public SubscriptionUsageItemViewModel(SubscriptionUsageItemDto item)
    {
        FeatureKey = item.FeatureKey;
        DisplayName = item.DisplayName;
        Used = item.Used;
        Limit = item.Limit;
    }

    public string FeatureKey { get; }

    public string DisplayName { get; }

    public int Used { get; }

    public int Limit { get; }

    /// <summary>
    /// Capped at 100: Used 15 with Limit 10 gives 100 while the label reads "15 / 10"; Used 3 with
    /// Limit 4 gives 75.
    /// </summary>
    public double Percent => Limit <= 0 ? 0 : Math.Min(100, Used * 100.0 / Limit);

    public string UsageLabel => Limit <= 0 ? $"{Used}" : $"{Used} / {Limit}";

    public bool HasLimit => Limit > 0;
}
