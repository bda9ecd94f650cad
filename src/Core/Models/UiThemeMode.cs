namespace ZENVEVAN.Core.Models;

/// <summary>Режим темы оформления; хранится в настройках по имени.</summary>
public enum UiThemeMode
{
    Auto = 0,
    Light = 1,
    Dark = 2
}
