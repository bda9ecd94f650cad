namespace ZENVEVAN.Core.Interfaces;

/// <summary>Метки записей истории на этом устройстве.</summary>
public interface IHistoryTagsStore
{
    IReadOnlyList<string> GetTags(Guid entryId);

    /// <summary>Пустой набор удаляет метки записи.</summary>
    void SetTags(Guid entryId, IEnumerable<string> tags);

    IReadOnlyList<string> GetAllKnownTags();
}
