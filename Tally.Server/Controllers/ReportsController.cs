using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Tally.Server.Ledger;

namespace Tally.Server.Controllers;

/// <summary>The year report and the reconciliation against on-chain balances.</summary>
[ApiController]
[Route("api/portfolio/report")]
public class ReportsController(ReportService _reports, PriceService _prices) : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<YearReportDto>> Year([FromQuery] int year, CancellationToken cancellationToken)
    {
        // Years outside 2000 to 2100 are rejected with a 400 before any report is built.
        if (year < 2000 || year > 2100) throw new HttpException(400, "Year out of range.");
        var now = DateTime.UtcNow;
        var report = await _reports.BuildAsync(year, now, cancellationToken);
        // The count of prices still needed is taken at the same instant as the report, so both
        // describe one moment.
        return YearReportDto.From(report, (await _prices.FindNeededAsync(now, cancellationToken)).Count);
    }

    [HttpGet("reconciliation")]
    public async Task<ActionResult<List<ReconciliationDto>>> Reconciliation(CancellationToken cancellationToken) =>
        (await _reports.ReconcileAsync(cancellationToken)).Select(ReconciliationDto.From).ToList();
}
