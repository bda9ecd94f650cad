namespace ZENVEVAN.Core.Models;

/// <summary>Операция с баллами: начисление (Amount &gt; 0) или списание (Amount &lt; 0).</summary>
public sealed class BallotTransaction
{
    public Guid Id { get; set; }

    public int Amount { get; set; }

    public string Description { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
}
