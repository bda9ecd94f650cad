using AI_YALP.Core.Navigation;
using AI_YALP.Core.Options;
using AI_YALP.Core.Services;
using AI_YALP.Core.Utilities;
using Microsoft.Extensions.Options;

namespace ZenveVan.Mac.ViewModels;

/// <summary>
/// A home screen shortcut to an app route; IsEnabled defaults to true when not set.
/// </summary>
public sealed class HomeQuickAction
{
    public required AppRoute Route { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public bool IsEnabled { get; init; } = true;
}

public sealed class HomeRecentItem
{
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    /// <summary>
    /// Null means the recent item has no navigation target.
    /// </summary>
    public AppRoute? NavigateRoute { get; init; }
}
