namespace Tally.Server.Ledger;

using System;
using System.Collections.Generic;
using Tally.Domain.Reports;

/// <summary>
///   One asset of one wallet over a report year. It carries the <c>YearReportRow</c> tally in
///   the asset's own units, with the staked part alongside, and prices it in euros at both ends
///   of the year.
/// </summary>
/// <param name="WalletId">The wallet these belong to.</param>
/// <param name="WalletLabel">The name it goes by there, kept with the tally because a label can change.</param>
/// <param name="Chain">The chain it lives on.</param>
/// <param name="AssetId">The asset.</param>
/// <param name="Symbol">What the asset is called at the time of the report.</param>
/// <param name="Row">The tally — in the asset's own units.</param>
/// <param name="OpeningEurPrice">What one unit of it cost in euros at the start of the year, when the asset has a price.</param>
/// <param name="ClosingEurPrice">What one unit of it was worth in euros at the end of the year, when the asset has a price.</param>
public sealed record ReportLine(
    Guid WalletId,
    string WalletLabel,
    string Chain,
    Guid AssetId,
    string Symbol,
    YearReportRow Row,
    decimal? OpeningEurPrice,
    decimal? ClosingEurPrice)
{
    /// <summary>What the holding was worth in euros at the start of the year.</summary>
    public decimal? OpeningEur => Row.Opening == 0 ? 0 : Row.Opening * OpeningEurPrice;

    /// <summary>What the holding is worth in euros at the end of the year.</summary>
    public decimal? ClosingEur => Row.Closing == 0 ? 0 : Row.Closing * ClosingEurPrice;

    /// <summary>What the staked part was worth in euros at the start of the year.</summary>
    public decimal? OpeningStakedEur => Row.OpeningStaked == 0 ? 0 : Row.OpeningStaked * OpeningEurPrice;

    /// <summary>What the staked part is worth in euros at the end of the year.</summary>
    public decimal? ClosingStakedEur => Row.ClosingStaked == 0 ? 0 : Row.ClosingStaked * ClosingEurPrice;

    /// <summary>
    ///   True when both ends of the year can be measured in euros. Without it,
    ///   <see cref="OpeningEur"/> or <see cref="ClosingEur"/> is null rather than zero.
    /// </summary>
    public bool IsValued => OpeningEur is not null && ClosingEur is not null;

    /// <summary>
    ///   The closing unit price against the opening unit price, less one — how much the price
    ///   moved, in relative terms. Null without a positive opening price or a closing price.
    /// </summary>
    public decimal? PriceChange =>
        OpeningEurPrice is not > 0 || ClosingEurPrice is null ? null : ClosingEurPrice / OpeningEurPrice - 1;

    /// <summary>The change in what the holding is worth — <c>close − open</c> in euros.</summary>
    public decimal? ValueChangeEur => IsValued ? ClosingEur - OpeningEur : null;

    /// <summary>
    ///   The slice of that change the price did: the opening quantity times the change in the
    ///   unit price. The rest is the holding itself having moved through the year.
    /// </summary>
    public decimal? PriceEffectEur =>
        IsValued
            ? Row.Opening == 0 ? 0 : Row.Opening * (ClosingEurPrice - OpeningEurPrice)
            : null;
}

/// <summary>A report year: its bounds, the time zone they were taken in, and its lines.</summary>
/// <param name="Year">The calendar year reported.</param>
/// <param name="TimeZone">The time zone the year's bounds are taken in.</param>
/// <param name="OpeningAt">The start of the year.</param>
/// <param name="ClosingAt">The end of the year.</param>
/// <param name="ClosingIsFinal">Whether the closing figures are final.</param>
/// <param name="Lines">One line per wallet and asset.</param>
public sealed record YearReport(
    int Year,
    string TimeZone,
    DateTime OpeningAt,
    DateTime ClosingAt,
    bool ClosingIsFinal,
    IReadOnlyList<ReportLine> Lines);
