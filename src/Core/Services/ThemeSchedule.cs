namespace ZENVEVAN.Core.Services;

/// <summary>Расписание тёмной темы в авто-режиме.</summary>
public static class ThemeSchedule
{
    /// <summary>
    /// Тёмная тема с darkStartHour включительно до darkEndHour; при start &gt; end интервал
    /// переходит через полночь (20–7: тёмная с 20:00 до 06:59). При start == end — никогда.
    /// </summary>
    public static bool IsDarkAt(DateTime now, int darkStartHour, int darkEndHour)
    {
        var hour = now.Hour;
        if (darkStartHour <= darkEndHour)
            return hour >= darkStartHour && hour < darkEndHour;

        return hour >= darkStartHour || hour < darkEndHour;
    }
}
