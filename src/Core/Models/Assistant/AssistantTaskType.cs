/*
 * Values are implicit from 0, so inserting a member renumbers every member after it.
 */
namespace ZENVEVAN.Core.Models.Assistant;

/// <summary>Тип задачи ИИ-ассистента.</summary>
public enum AssistantTaskType
{
    DocumentAnalysis,
    DefensePrep,
    PracticePack,
    Exam,
    Resume,
    Interview,
    Presentation,
    KnowledgeBase,
    Mentor,
    Unknown
}
