namespace ZENVEVAN.Core.Options;

/// <summary>Секция "Assistant"; обновляется флагами с сервера после входа.</summary>
public sealed class AssistantOptions
{
    public bool Enabled { get; set; }

    public AssistantFeatureFlags Features { get; set; } = new();
}
