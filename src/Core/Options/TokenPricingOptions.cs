namespace ZENVEVAN.Core.Options;

/// <summary>Секция "TokenPricing": оценка стоимости генерации по объёму запроса.</summary>
public sealed class TokenPricingOptions
{
    /// <summary>Сколько символов текста считается одним токеном.</summary>
    public int CharsPerToken { get; set; } = 4;

    public decimal BallotsPer1000Tokens { get; set; } = 1m;

    /// <summary>Стоимость не меньше этого числа баллов.</summary>
    public int MinimumBallots { get; set; } = 1;
}
