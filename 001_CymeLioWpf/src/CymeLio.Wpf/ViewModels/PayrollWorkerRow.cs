/*
 * Holds one worker's payroll row: a base Total plus separate addition and deduction amounts, each
 * formatted for display, and the commands a view can bind to. The text columns are recomputed
 * through Display.Money on every read, so only the init-set numbers are stored. The net adds
 * support, bonus and reward and subtracts the six deduction kinds.
 */
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.ViewModels;

public sealed record PayrollWorkerRow(
    int Index,
    ReportWorker Worker,
    string Department,
    decimal Total,
    AsyncCommand OpenCommand)
{
    public long FactoryId { get; init; }
    /// <summary>
    /// Defaults to the same dash the gated amount columns use, so a row built without a factory
    /// still shows a placeholder.
    /// </summary>
    public string FactoryName { get; init; } = "—";

    public string Code => Worker.Code;
    public string Name => Worker.Name;
    public string Amount => Display.Money(Total);
    public decimal UniformPrice { get; init; }
    public decimal PunishmentPrice { get; init; }
    public decimal AdvancePrice { get; init; }
    public decimal TaxPrice { get; init; }

    public decimal SupportPrice { get; init; }
    public decimal BonusPrice { get; init; }
    public decimal RewardPrice { get; init; }
    public decimal SocialInsurancePrice { get; init; }
    public decimal TradeUnionPrice { get; init; }
    /// <summary>
    /// Social insurance and trade union follow the same DeductUniforms gate but have no Buy or list
    /// command and no CanBuy flag below.
    /// </summary>
    public string SocialInsuranceAmount => DeductUniforms ? Display.Money(SocialInsurancePrice) : "—";
    public string TradeUnionAmount => DeductUniforms ? Display.Money(TradeUnionPrice) : "—";

    // When off, every addition and deduction is left out of Net and shown as "—".
    public bool DeductUniforms { get; init; }
    public string UniformAmount => DeductUniforms ? Display.Money(UniformPrice) : "—";
    public string PunishmentAmount => DeductUniforms ? Display.Money(PunishmentPrice) : "—";
    public string AdvanceAmount => DeductUniforms ? Display.Money(AdvancePrice) : "—";
    public string TaxAmount => DeductUniforms ? Display.Money(TaxPrice) : "—";

    public string SupportAmount => DeductUniforms ? Display.Money(SupportPrice) : "—";
    public string BonusAmount => DeductUniforms ? Display.Money(BonusPrice) : "—";
    public string RewardAmount => DeductUniforms ? Display.Money(RewardPrice) : "—";

    /// <summary>
    /// Example: Total 1000, Support 50, Tax 200, the rest zero, with DeductUniforms on gives 1000 +
    /// 50 - 200 = 850; with it off the result is 1000.
    /// </summary>
    private decimal NetTotal =>
        Total + (DeductUniforms
            ? SupportPrice + BonusPrice + RewardPrice
                - UniformPrice - PunishmentPrice - AdvancePrice - TaxPrice - SocialInsurancePrice - TradeUnionPrice
            : 0m);
    public string NetAmount => Display.Money(NetTotal);
    /// <summary>
    /// Reads the same NetTotal that NetAmount formats, so the flag and the shown figure agree.
    /// </summary>
    public bool IsNegative => NetTotal < 0m;
    /// <summary>
    /// Starts as null! and the constructor does not set it, so whoever builds the row must assign
    /// each command in its initializer.
    /// </summary>
    public AsyncCommand BuyUniformCommand { get; init; } = null!;
    public AsyncCommand BuyPunishmentCommand { get; init; } = null!;
    public AsyncCommand BuyAdvanceCommand { get; init; } = null!;
    public AsyncCommand BuyTaxCommand { get; init; } = null!;
    public AsyncCommand BuySupportCommand { get; init; } = null!;
    public AsyncCommand BuyBonusCommand { get; init; } = null!;
    public AsyncCommand BuyRewardCommand { get; init; } = null!;

    public AsyncCommand UniformsCommand { get; init; } = null!;
    public AsyncCommand PunishmentsCommand { get; init; } = null!;
    public AsyncCommand AdvancesCommand { get; init; } = null!;
    public AsyncCommand TaxesCommand { get; init; } = null!;
    public AsyncCommand SupportsCommand { get; init; } = null!;
    public AsyncCommand BonusesCommand { get; init; } = null!;
    public AsyncCommand RewardsCommand { get; init; } = null!;
    public bool CanBuyUniform { get; init; }
    public bool CanBuyPunishment { get; init; }
    public bool CanBuyAdvance { get; init; }
    public bool CanBuyTax { get; init; }
    public bool CanBuySupport { get; init; }
    public bool CanBuyBonus { get; init; }
    public bool CanBuyReward { get; init; }
}
