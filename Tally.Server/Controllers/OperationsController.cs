/*
 * Serves the HTTP API for stored operations: listing within a date window, correcting their
 * classification singly or in bulk, and queuing a reclassification. Listing turns a year or a
 * from/to pair into UTC bounds in the configured report time zone. It then filters and loads flows
 * with their wallets and assets, and attaches each operation's active transfer link through
 * AddLinksAsync. Both override endpoints go through Apply, which keeps an operation's Type, Hidden
 * and Note matched to its override row, keyed by chain and hash. Each request saves its changes
 * with a single SaveChangesAsync call.
 */
using System.Globalization;
using System.Linq.Expressions;

using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using Tally.Data;
using Tally.Domain.Operations;
using Tally.Domain.Wallets;
using Tally.Server.Jobs;
using Tally.Server.Settings;

namespace Tally.Server.Controllers;

/// <summary>Operation endpoints: browsing, classification override, re-run.</summary>
[ApiController]
[Route("api/operations")]
public class OperationsController : ControllerBase
{
    private readonly TallyDbContext _db;
    /// <summary>
    /// Read only in Bounds, to get the report time zone id.
    /// </summary>
    private readonly ISettings _settings;
    private readonly IBackgroundJobClient _jobs;

    public OperationsController(TallyDbContext db, ISettings settings,
        IBackgroundJobClient jobs)
    {
        _db = db;
        _settings = settings;
        _jobs = jobs;
    }

    [HttpGet]
    [ProducesResponseType<List<OperationDto>>(200)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<List<OperationDto>>> List(
        [FromQuery] int? year, [FromQuery(Name = "from")] string? fromDate,
        [FromQuery(Name = "to")] string? toDate, [FromQuery] Guid? wallet,
        [FromQuery] string? chain, [FromQuery] OperationType? type,
        [FromQuery] bool includeHidden, CancellationToken cancellationToken)
    {
        // Blank values become null; a value in the wrong format stops the request with a 400.
        DateOnly? from = ParseDate(fromDate);
        DateOnly? to = ParseDate(toDate);
        // A year only fills the missing ends, so year=2024&from=2024-03-01 gives the range
        // 2024-03-01 to 2024-12-31.
        if (year != null)
        {
            if (year < 2000 || year > 2100) throw new HttpException(400, "Year out of range.");
            from ??= new DateOnly(year.Value, 1, 1);
            to ??= new DateOnly(year.Value, 12, 31);
        }

        if (from == null || to == null) throw new HttpException(400, "Give a year or both from and to.");
        // Both ends must lie in the years 2000 to 2100, and from may equal to for a single day.
        if (from > to || from.Value.Year < 2000 || to.Value.Year > 2100)
            throw new HttpException(400, "Date range out of order or out of range.");
        (DateTime start, DateTime end) = Bounds(from.Value, to.Value);

        // The window is half-open, [start, end), so an operation at exactly end belongs to the
        // next day.
        IQueryable<Operation> query = _db.Operations.Where(operation =>
            operation.Time >= start && operation.Time < end);
        if (!string.IsNullOrWhiteSpace(chain))
            query = query.Where(operation => operation.Chain == chain);
        if (!includeHidden) query = query.Where(operation => !operation.Hidden);
        if (type != null)
            query = query.Where(operation => operation.Type == type);
        // An operation is kept when any of its flows touches the wallet with that public id, on
        // either side.
        if (wallet != null)
            query = query.Where(operation =>
                operation.Flows.Any(flow => flow.Wallet.PublicId == wallet));

        // Results are read-only and ordered newest first; AsSplitQuery loads each included
        // collection with its own SQL query instead of one wide join.
        List<Operation> operations = await query
            .AsNoTracking()
            .AsSplitQuery()
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Wallet)
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Asset)
            .OrderByDescending(operation => operation.Time)
            .ToListAsync(cancellationToken);

        // result[i] is built from operations[i], and AddLinksAsync depends on that index match.
        List<OperationDto> result = operations.Select(OperationDto.From).ToList();
        await AddLinksAsync(operations, result, cancellationToken);
        return result;
    }

    /// <summary>The accepted transfer link each operation takes part in, if any.</summary>
    private async Task AddLinksAsync(IReadOnlyList<Operation> operations,
        List<OperationDto> result, CancellationToken cancellationToken)
    {
        List<long> ids = operations.Select(operation => operation.Id).ToList();
        // Only Active links count, with the listed operation on either the out or the in side.
        List<OperationLink> links = await _db.OperationLinks.AsNoTracking()
            .Where(link => link.Status == LinkStatus.Active
                && (ids.Contains(link.OutOperationId) || ids.Contains(link.InOperationId)))
            .ToListAsync(cancellationToken);
        if (links.Count == 0) return;

        // Both sides of every link are loaded again, because the counterpart may fall outside the
        // date window or filters of the list.
        List<long> others = links.SelectMany(link =>
            new[] { link.OutOperationId, link.InOperationId }).Distinct().ToList();
        Dictionary<long, Operation> operationsById = await _db.Operations
            .Where(operation => others.Contains(operation.Id))
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Wallet)
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Asset)
            .AsNoTracking()
            .AsSplitQuery()
            .ToDictionaryAsync(operation => operation.Id, cancellationToken);

        // If an operation appears in more than one active link, only the first one found is
        // attached.
        for (int i = 0; i < operations.Count; i++)
        {
            Operation operation = operations[i];
            OperationLink? link = links.FirstOrDefault(item =>
                item.OutOperationId == operation.Id || item.InOperationId == operation.Id);
            if (link == null) continue;
            bool isOut = link.OutOperationId == operation.Id;
            // Role tells which side the listed operation is on, and Counterpart is built from the
            // operation on the other side.
            result[i].Link = new OperationLinkDto
            {
                Id = link.PublicId,
                Role = isOut ? "out" : "in",
                Method = link.Method,
                Confidence = link.Confidence,
                Counterpart = OperationDto.From(operationsById[isOut ? link.InOperationId : link.OutOperationId])
            };
        }
    }

    [HttpPut("{id:guid}/override")]
    [ProducesResponseType<OperationDto>(200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<OperationDto>> Override(Guid id,
        [FromBody] OperationOverrideRequest request, CancellationToken cancellationToken)
    {
        // Loaded with tracking so that Apply's changes are written by SaveChangesAsync; an unknown
        // public id gives a 404.
        Operation operation = await _db.Operations
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Wallet)
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Asset)
            .SingleOrDefaultAsync(item => item.PublicId == id, cancellationToken)
            ?? throw new HttpException(404, "Operation not found.");
        // Corrections are stored by chain and hash, not by operation id.
        OperationOverride? correction = await _db.OperationOverrides.SingleOrDefaultAsync(
            item => item.Chain == operation.Chain && item.Hash == operation.Hash,
            cancellationToken);
        // Whitespace-only notes become null; longer notes are trimmed and then cut to
        // NoteMaxLength characters.
        string? note = string.IsNullOrWhiteSpace(request.Note)
            ? null : request.Note.Trim();
        if (note?.Length > OperationOverride.NoteMaxLength) note = note[..OperationOverride.NoteMaxLength];
        // Values are passed as sent, so a request with type, hidden and note all null clears the
        // correction entirely.
        Apply(operation, correction, request.Type, request.Hidden, note);
        await _db.SaveChangesAsync(cancellationToken);
        return OperationDto.From(operation);
    }

    /// <summary>Set or clear the correction of several operations at once. Only the
    /// fields that were sent change, so tagging a batch leaves the hidden flag as it is.</summary>
    [HttpPut("override")]
    [ProducesResponseType<List<OperationDto>>(200)]
    [ProducesResponseType(400)]
    public async Task<ActionResult<List<OperationDto>>> OverrideMany(
        [FromBody] OperationBulkOverrideRequest request, CancellationToken cancellationToken)
    {
        // A null list counts as empty, and duplicates are removed before the 1 to 1000 limit is
        // checked.
        List<Guid> ids = (request.Ids ?? new()).Distinct().ToList();
        if (ids.Count == 0 || ids.Count > 1000)
            throw new HttpException(400, "Select between 1 and 1000 operations.");
        // Without Reset, at least one of Type or Hidden must be sent.
        if (!request.Reset && request.Type == null && request.Hidden == null)
            throw new HttpException(400, "Nothing to change.");

        // Ids with no matching operation are skipped, so the response can be shorter than the
        // request.
        List<Operation> operations = await _db.Operations
            .Where(operation => ids.Contains(operation.PublicId))
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Wallet)
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Asset)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);
        // Corrections are fetched by hash only, then matched on chain as well in the loop.
        List<string> hashes = operations.Select(operation => operation.Hash).Distinct().ToList();
        List<OperationOverride> corrections = await _db.OperationOverrides
            .Where(item => hashes.Contains(item.Hash))
            .ToListAsync(cancellationToken);
        foreach (Operation operation in operations)
        {
            OperationOverride? correction = corrections.SingleOrDefault(item =>
                item.Chain == operation.Chain && item.Hash == operation.Hash);
            // Without Reset, sent fields replace stored ones and the rest are kept. For example, a
            // correction of Type=Spam, Hidden=true plus a request with Hidden=false gives
            // Type=Spam, Hidden=false, with the note unchanged.
            OperationOverride? created = request.Reset
                ? Apply(operation, correction, null, null, null)
                : Apply(operation, correction, request.Type ?? correction?.Type,
                    request.Hidden ?? correction?.Hidden, correction?.Note);
            // A row created earlier in the loop is reused by a later operation with the same chain
            // and hash, so no second row is added.
            if (created != null) corrections.Add(created);
        }
        await _db.SaveChangesAsync(cancellationToken);
        return operations.Select(OperationDto.From).ToList();
    }

    /// <summary>Applies a correction to an operation. Returns the correction newly
    /// created, null when none was needed (either an existing one was updated in
    /// place, or the correction was reset).</summary>
    private OperationOverride? Apply(Operation operation, OperationOverride? correction,
        OperationType? type, bool? hidden, string? note)
    {
        OperationOverride? created = null;
        // With nothing left to override, the row is deleted and the operation falls back to its
        // detected type, default visibility and no note.
        if (type == null && hidden == null && note == null)
        {
            if (correction != null) _db.OperationOverrides.Remove(correction);
            operation.IsOverridden = false;
            operation.Type = operation.DetectedType;
            operation.Hidden = DefaultHidden(operation);
            operation.Note = null;
        }
        else
        {
            // The new row is tracked here and inserted by the caller's SaveChangesAsync.
            if (correction == null)
            {
                correction = new OperationOverride { Chain = operation.Chain,
                    Hash = operation.Hash };
                created = correction;
                _db.OperationOverrides.Add(correction);
            }
            // All three fields are overwritten, so callers must pass the values they want kept.
            correction.Type = type;
            correction.Hidden = hidden;
            correction.Note = note;
            correction.UpdatedAt = DateTime.UtcNow;
            operation.IsOverridden = true;
            operation.Type = type ?? operation.DetectedType;
            // DefaultHidden reads DetectedType, so overriding the type to Spam does not by itself
            // hide the operation.
            operation.Hidden = hidden ?? DefaultHidden(operation);
            operation.Note = note;
        }
        return created;
    }

    /// <summary>Reruns classification over stored operations.</summary>
    [HttpPost("reclassify")]
    [ProducesResponseType<JobStartedDto>(202)]
    public ActionResult<JobStartedDto> Reclassify()
    {
        // The job runs outside the request, so it gets CancellationToken.None instead of the
        // request token.
        string jobId = _jobs.Enqueue<ReclassifyJob>(job =>
            job.ExecuteAsync(CancellationToken.None));
        // Returns 202 with the id Hangfire gave the queued job.
        return Accepted(new JobStartedDto { JobId = jobId });
    }

    /// <summary>Failed, contract-call and spam operations are hidden by default.</summary>
    private static bool DefaultHidden(Operation operation) =>
        operation.Failed ||
        operation.DetectedType is OperationType.ContractCall or OperationType.Spam;

    /// <summary>
    /// Only exact yyyy-MM-dd in the invariant culture is accepted, so 2024-3-1 is rejected.
    /// </summary>
    private static DateOnly? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly date))
            throw new HttpException(400, "Dates look like yyyy-MM-dd.");
        return date;
    }

    /// <summary>
    /// Runs from local midnight of from to local midnight of the day after to. In a UTC+2 zone,
    /// 2024-01-01 to 2024-01-31 becomes 2023-12-31 22:00 to 2024-01-31 22:00 UTC.
    /// </summary>
    private (DateTime Start, DateTime End) Bounds(DateOnly from, DateOnly to)
    {
        // The setting is read on every call; an id the system does not know makes
        // FindSystemTimeZoneById throw.
        TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(_settings.Get<string>(SettingKeys.ReportTimeZone));
        DateTime start = TimeZoneInfo.ConvertTimeToUtc(from.ToDateTime(TimeOnly.MinValue), zone);
        DateTime end = TimeZoneInfo.ConvertTimeToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), zone);
        return (start, end);
    }
}
