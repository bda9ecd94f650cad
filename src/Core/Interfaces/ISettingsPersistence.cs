/*
 * Loads settings, then gets and sets typed values by key, then saves; Get takes a fallback value.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>Локальное хранилище настроек ключ–значение.</summary>
public interface ISettingsPersistence
{
    Task LoadAsync();

    T? Get<T>(string key, T? defaultValue = default);

    void Set<T>(string key, T value);

    Task SaveAsync();

    Task ResetToDefaults();
}
