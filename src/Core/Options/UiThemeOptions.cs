namespace ZENVEVAN.Core.Options;

/// <summary>Секция "UiTheme": тёмная тема в авто-режиме с DarkStartHour до DarkEndHour.</summary>
public sealed class UiThemeOptions
{
    public int DarkStartHour { get; set; } = 20;

    public int DarkEndHour { get; set; } = 7;

    public int CheckIntervalMinutes { get; set; } = 15;
}
