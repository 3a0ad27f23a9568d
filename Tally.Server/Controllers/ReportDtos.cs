using Tally.Server.Ledger;

namespace Tally.Server.Controllers;

/// <summary>How <c>GET /api/portfolio/report/</c> presents a year's portfolio value report; decimals are strings.</summary>
public class YearReportDto
{
    /// <summary>The reported year.</summary>
    public int Year { get; set; }

    /// <summary>The time zone the year is read in.</summary>
    public string? TimeZone { get; set; }
    
    /// <summary>
    /// The instant the opening figures are read at.
    /// </summary>
    public DateTime OpeningAt { get; set; }

    /// <summary>
    /// The instant the closing figures are read at.
    /// </summary>
    public DateTime ClosingAt { get; set; }
    
    /// <summary>
    /// Whether the closing figures are settled; when false they may still move.
    /// </summary>
    public bool ClosingIsFinal { get; set; }
    
    /// <summary>Portfolio value at the start of the year, in EUR.</summary>
    public string? OpeningEur { get; set; }

    /// <summary>Portfolio value at the end of the year, in EUR.</summary>
    public string? ClosingEur { get; set; }

    /// <summary>How much stake was left invested at the start of the year, in EUR.</summary>
    public string? OpeningStakedEur { get; set; }

    /// <summary>How much stake was left invested at the end of the year, in EUR.</summary>
    public string? ClosingStakedEur { get; set; }

    /// <summary>How far the portfolio value moves during the year, in EUR.</summary>
    public string? ValueChangeEur { get; set; }

    /// <summary>How far the portfolio value moves during the year, as a percentage.</summary>
    public string? ValueChangePercent { get; set; }

    /// <summary>The part of that movement driven by prices rather than by holdings, in EUR.</summary>
    public string? PriceEffectEur { get; set; }

    /// <summary>The part of that movement driven by prices rather than by holdings, as a percentage.</summary>
    public string? PriceEffectPercent { get; set; }

    /// <summary>How many rows have no price this year.</summary>
    public int RowsWithoutPrice { get; set; }

    /// <summary>How many old prices the report would still draw from the market.</summary>
    public int PricesToFetch { get; set; }

    /// <summary>Every wallet, asset and chain the year holds.</summary>
    public List<ReportRowDto> Rows { get; set; } = null!;

    /// <summary>
    /// Builds the year's totals from its lines. Pass the count of prices still to fetch; it is
    /// copied through unchanged and not derived from the report.
    /// </summary>
    public static YearReportDto From(YearReport report, int pricesToFetch)
    {
        // A line without a price still counts toward the opening, closing and staked totals, where
        // its missing euro values add zero. It is kept out of the change and price-effect figures
        // only.
        var rowsWithoutPrice = report.Lines.Count(line => !line.IsValued);
        var valued = report.Lines.Where(line => line.IsValued).ToList();

        // The percentages divide by the opening value of priced lines alone, so that unpriced
        // holdings do not dilute them. For example, a change of 50 on a priced opening of 200
        // gives 25.00, even if an unpriced line is also held.
        var openingValued = valued.Sum(line => line.OpeningEur ?? 0m);
        var valueChange = valued.Sum(line => line.ValueChangeEur ?? 0m);
        // When no priced line has an opening value, the divisor is zero. Both percentages are then
        // null rather than a division error, while the euro sums still appear, as 0.00 when
        // nothing is priced.
        var effect = valued.Sum(line => line.PriceEffectEur ?? 0m);

        return new()
        {
            Year = report.Year,
            TimeZone = report.TimeZone,
            OpeningAt = report.OpeningAt,
            ClosingAt = report.ClosingAt,
            ClosingIsFinal = report.ClosingIsFinal,
            OpeningEur = Money(report.Lines.Sum(line => line.OpeningEur ?? 0m)),
            ClosingEur = Money(report.Lines.Sum(line => line.ClosingEur ?? 0m)),
            OpeningStakedEur = Money(report.Lines.Sum(line => line.OpeningStakedEur ?? 0m)),
            ClosingStakedEur = Money(report.Lines.Sum(line => line.ClosingStakedEur ?? 0m)),
            ValueChangeEur = Money(valueChange),
            ValueChangePercent = Percent(openingValued == 0m ? null : valueChange / openingValued),
            PriceEffectEur = Money(effect),
            PriceEffectPercent = Percent(openingValued == 0m ? null : effect / openingValued),
            RowsWithoutPrice = rowsWithoutPrice,
            PricesToFetch = pricesToFetch,
            Rows = report.Lines.Select(ReportRowDto.From).ToList(),
        };
    }

    /// <summary>A euro figure with two decimals; null when there is no value.</summary>
    internal static string? Money(decimal? value) =>
        value is null ? null : decimal.Round(value.Value, 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A percentage, given as a fraction, with two decimals; null when it cannot be worked out.</summary>
    internal static string? Percent(decimal? fraction) =>
        fraction is null ? null : decimal.Round(fraction.Value * 100m, 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>One wallet's holding of one asset over the reported year, and what it was worth at each end.</summary>
public class ReportRowDto
{
    /// <summary>The wallet the holding sits in.</summary>
    public Guid WalletId { get; set; }

    /// <summary>The wallet's name.</summary>
    public string? WalletLabel { get; set; }

    /// <summary>The chain token symbol (e.g. BTC, SOL), not internal id.</summary>
    public string? Chain { get; set; }

    /// <summary>
    /// The asset's identifier.
    /// </summary>
    public Guid AssetId { get; set; }

    /// <summary>The asset's ticker.</summary>
    public string? Symbol { get; set; }

    /// <summary>How much of the asset the wallet held at the start of the year. Decimal string.</summary>
    public string? Opening { get; set; }

    /// <summary>What that amount was worth at the start of the year; null when there was no price.</summary>
    public string? OpeningEur { get; set; }
    
    /// <summary>Increases to the wallet's holding that changed what it is worth.</summary>
    public string? Inflows { get; set; }

    /// <summary>Decreases from the wallet's holding that changed what it is worth.</summary>
    public string? Outflows { get; set; }

    /// <summary>Movements between the wallet's own addresses.</summary>
    public string? Internal { get; set; }

    /// <summary>Trades between assets in the same wallet.</summary>
    public string? Swaps { get; set; }

    /// <summary>Bridged balances in or out.</summary>
    public string? Bridges { get; set; }

    /// <summary>Principal staked in or withdrawn.</summary>
    public string? Staking { get; set; }

    /// <summary>Rewards earned.</summary>
    public string? Rewards { get; set; }

    /// <summary>Movements of no other kind.</summary>
    public string? Other { get; set; }

    /// <summary>Network fees.</summary>
    public string? Fees { get; set; }

    /// <summary>The holding at the end of the year. Decimal string.</summary>
    public string? Closing { get; set; }

    /// <summary>What that amount was worth at the end of the year; null when there was no price.</summary>
    public string? ClosingEur { get; set; }

    /// <summary>How much of the asset was staked at the start of the year. Decimal string.</summary>
    public string? OpeningStaked { get; set; }

    /// <summary>How much of the asset is staked at the end of the year. Decimal string.</summary>
    public string? ClosingStaked { get; set; }

    /// <summary>What that stake was worth at the start of the year; null when there was no price.</summary>
    public string? OpeningStakedEur { get; set; }

    /// <summary>What that stake was worth at the end of the year; null when there was no price.</summary>
    public string? ClosingStakedEur { get; set; }
    
    /// <summary>The price at the start of the year, in EUR; null when there was no price.</summary>
    public string? OpeningPrice { get; set; }

    /// <summary>The price at the end of the year, in EUR; null when there was no price.</summary>
    public string? ClosingPrice { get; set; }

    /// <summary>How far the asset's price has moved, as a percentage; null when it cannot be worked out.</summary>
    public string? PriceChangePercent { get; set; }

    /// <summary>How far the row's value moves during the year, in EUR; null when it cannot be worked out.</summary>
    public string? ValueChangeEur { get; set; }

    /// <summary>The part of the row's movement driven by price alone, in EUR; null when it cannot be worked out.</summary>
    public string? PriceEffectEur { get; set; }

    /// <summary>How many days of the year the wallet held this asset.</summary>
    public int DaysHeld { get; set; }

    /// <summary>
    /// Maps one report line to its row. Amounts go through Amounts.Format and euro figures through
    /// Money, so both are strings. A missing price or value stays null instead of becoming zero.
    /// </summary>
    public static ReportRowDto From(ReportLine line)
    {
        // Every movement column is read by indexer. A column missing from the collection will fail
        // here, not default to zero.
        var movements = line.Row.Movements;
        return new ReportRowDto
        {
            WalletId = line.WalletId,
            WalletLabel = line.WalletLabel,
            Chain = line.Chain,
            AssetId = line.AssetId,
            Symbol = line.Symbol,
            Opening = Amounts.Format(line.Row.Opening),
            OpeningEur = YearReportDto.Money(line.OpeningEur),
            Inflows = Amounts.Format(movements[Domain.Reports.MovementColumn.Inflows]),
            Outflows = Amounts.Format(movements[Domain.Reports.MovementColumn.Outflows]),
            Internal = Amounts.Format(movements[Domain.Reports.MovementColumn.Internal]),
            Swaps = Amounts.Format(movements[Domain.Reports.MovementColumn.Swaps]),
            Bridges = Amounts.Format(movements[Domain.Reports.MovementColumn.Bridges]),
            Staking = Amounts.Format(movements[Domain.Reports.MovementColumn.Staking]),
            Rewards = Amounts.Format(movements[Domain.Reports.MovementColumn.Rewards]),
            Other = Amounts.Format(movements[Domain.Reports.MovementColumn.Other]),
            Fees = Amounts.Format(movements[Domain.Reports.MovementColumn.Fees]),
            Closing = Amounts.Format(line.Row.Closing),
            ClosingEur = YearReportDto.Money(line.ClosingEur),
            OpeningStaked = Amounts.Format(line.Row.OpeningStaked),
            ClosingStaked = Amounts.Format(line.Row.ClosingStaked),
            OpeningStakedEur = YearReportDto.Money(line.OpeningStakedEur),
            ClosingStakedEur = YearReportDto.Money(line.ClosingStakedEur),
            OpeningPrice = line.OpeningEurPrice is { } opening ? Amounts.Format(opening) : null,
            ClosingPrice = line.ClosingEurPrice is { } closing ? Amounts.Format(closing) : null,
            PriceChangePercent = YearReportDto.Percent(line.PriceChange),
            ValueChangeEur = YearReportDto.Money(line.ValueChangeEur),
            PriceEffectEur = YearReportDto.Money(line.PriceEffectEur),
            DaysHeld = line.Row.DaysHeld,
        };
    }
}

/// <summary>Response of <c>GET /api/portfolio/report/reconciliation/</c>; decimals are strings.</summary>
public class ReconciliationDto
{
    /// <summary>The wallet the holding belongs to.</summary>
    public Guid WalletId { get; set; }

    /// <summary>The wallet's name.</summary>
    public string? WalletLabel { get; set; }

    /// <summary>The chain token symbol (e.g. BTC, SOL), not internal id.</summary>
    public string? Chain { get; set; }

    /// <summary>
    /// The asset's identifier.
    /// </summary>
    public Guid AssetId { get; set; }

    /// <summary>The asset's ticker.</summary>
    public string? Symbol { get; set; }

    /// <summary>The balance the stored history adds up to. Decimal string.</summary>
    public string? Computed { get; set; }

    /// <summary>The balance the chain or custodian reported. Decimal string.</summary>
    public string? OnChain { get; set; }

    /// <summary>The difference between the two balances. Decimal string.</summary>
    public string? Difference { get; set; }

    /// <summary>When the on-chain balance was read.</summary>
    public DateTime ReadAt { get; set; }

    /// <summary>
    /// Copies one reconciliation line. Computed, on-chain and difference amounts are formatted the
    /// same way, and ReadAt is passed through untouched.
    /// </summary>
    public static ReconciliationDto From(ReconciliationLine line) => new()
    {
        WalletId = line.WalletId,
        WalletLabel = line.WalletLabel,
        Chain = line.Chain,
        AssetId = line.AssetId,
        Symbol = line.Symbol,
        Computed = Amounts.Format(line.Computed),
        OnChain = Amounts.Format(line.OnChain),
        Difference = Amounts.Format(line.Difference),
        ReadAt = line.ReadAt,
    };
}
