namespace ZENVEVAN.Core.Interfaces;

/// <summary>Всплывающее уведомление; скрывается через Duration.</summary>
public sealed record InAppToast(string Title, string Message, InAppToastKind Kind, TimeSpan Duration);
