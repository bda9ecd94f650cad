namespace ZENVEVAN.Core.Models.Assistant;

/// <summary>Состояние сессии ассистента на сервере.</summary>
public enum AssistantSessionStatus
{
    Running,
    Completed,
    Failed
}
