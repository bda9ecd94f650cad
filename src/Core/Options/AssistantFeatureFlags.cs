/*
 * Holds one on/off switch per optional assistant section. Every flag defaults to false, so a
 * section stays off until something sets it to true.
 */
namespace ZENVEVAN.Core.Options;

/// <summary>Включённые разделы ИИ-ассистента.</summary>
public sealed class AssistantFeatureFlags
{
    public bool DocumentAnalysis { get; set; }

    public bool DefensePrep { get; set; }

    public bool PracticePack { get; set; }

    public bool Exam { get; set; }

    public bool Presentation { get; set; }

    public bool Resume { get; set; }

    public bool Interview { get; set; }

    public bool KnowledgeBase { get; set; }

    public bool Mentor { get; set; }
}
