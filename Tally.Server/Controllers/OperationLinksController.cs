/*
 * Pairs an outgoing operation (bridge-out or withdrawal) with an incoming one (bridge-in or
 * deposit) on another chain, or undoes such a pair. Candidates returns opposite-direction
 * operations on other chains within BridgeLinkService.Window of the chosen operation, closest in
 * time first. Create replaces conflicting links with one manual link. Delete removes a manual link
 * or marks an automatic one rejected. Both then pass the affected internal operation ids to
 * BridgeLinkService.ApplyTypesAsync. Run queues the automatic matching job and returns its id.
 */
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Tally.Data;
using Tally.Domain;
using Tally.Domain.Operations;
using Tally.Server.Ledger;
using Tally.Server.Jobs;

namespace Tally.Server.Controllers;

[ApiController]
[Route("api/operation-links")]
public class OperationLinksController : ControllerBase
{
	/// <summary>Matching does not care whose wallet an operation is in; only the other side's kind counts.</summary>
	private static readonly OperationType[] _outTypes =
	[
		OperationType.BridgeOut,
		OperationType.Withdrawal,
	];

	/// <summary>
	/// These types are offered as partners when the chosen operation is outgoing.
	/// </summary>
	private static readonly OperationType[] _inTypes =
	[
		OperationType.BridgeIn,
		OperationType.Deposit,
	];

	private readonly TallyDbContext _db;
	private readonly BridgeLinkService _links;
	private readonly IBackgroundJobClient _jobs;

	public OperationLinksController(TallyDbContext db, BridgeLinkService links, IBackgroundJobClient jobs)
	{
		_db = db;
		_links = links;
		_jobs = jobs;
	}

	[HttpGet("candidates/{operationId:guid}")]
	[ProducesResponseType<List<OperationDto>>(200)]
	[ProducesResponseType(404)]
	public async Task<ActionResult<List<OperationDto>>> Candidates(Guid operationId, CancellationToken cancellationToken)
	{
		var operation = await FindAsync(operationId, cancellationToken);
		// Any type other than BridgeOut or Withdrawal is treated as incoming, so it is offered
		// out-type candidates.
		var isOut = operation.Type is OperationType.BridgeOut or OperationType.Withdrawal;
		var types = isOut ? _inTypes : _outTypes;
		var from = operation.Time - BridgeLinkService.Window;
		var to = operation.Time + BridgeLinkService.Window;

		// This collects the other end of every link touching the operation, whatever its status,
		// so rejected pairs are also kept out of the list.
		var linked = await _db.OperationLinks
			.Where(link => link.OutOperationId == operation.Id || link.InOperationId == operation.Id)
			.Select(link => isOut ? link.InOperationId : link.OutOperationId)
			.ToListAsync(cancellationToken);

		// Filtering runs in the database. The proximity sort happens in memory after ToListAsync.
		var candidates = await _db.Operations
			.Where(item => item.Chain != operation.Chain)
			.Where(item => types.Contains(item.Type))
			.Where(item => item.Time >= from && item.Time <= to)
			.Where(item => !linked.Contains(item.Id))
			.ToListAsync(cancellationToken);

		// Candidates are sorted by absolute time distance. For an operation at 12:00, one at 11:58
		// (2 minutes away) comes before one at 12:05 (5 minutes away).
		return candidates.OrderBy(item => Math.Abs((item.Time - operation.Time).Ticks)).Select(OperationDto.From).ToList();
	}

	[HttpPost]
	[ProducesResponseType(204)]
	[ProducesResponseType(400)]
	[ProducesResponseType(404)]
	public async Task<IActionResult> Create([FromBody] OperationLinkRequest request, CancellationToken cancellationToken)
	{
		var outOperation = await FindAsync(request.OutOperationId, cancellationToken);
		var inOperation = await FindAsync(request.InOperationId, cancellationToken);

		// Candidates never offers same-chain pairs, but a direct request could still send one, so
		// it is rejected here.
		if (outOperation.Chain == inOperation.Chain)
			throw new HttpException(400, "A bridge links operations on two different chains.");

		// This accumulates every operation whose type must be recomputed once the links change.
		var involved = new List<long> { outOperation.Id, inOperation.Id };

		// Because && binds tighter than ||, this matches active links that share either end, plus
		// any link of exactly this pair in any status, such as a rejected one.
		var existing = await _db.OperationLinks
			.Where(link => link.Status == LinkStatus.Active
				&& (link.OutOperationId == outOperation.Id || link.InOperationId == inOperation.Id)
				|| (link.OutOperationId == outOperation.Id && link.InOperationId == inOperation.Id))
			.ToListAsync(cancellationToken);

		// The ends of removed links are added so that operations losing their partner also get
		// their types reapplied.
		involved.AddRange(existing.SelectMany(link => new[] { link.OutOperationId, link.InOperationId }));
		_db.OperationLinks.RemoveRange(existing);

		_db.OperationLinks.Add(new OperationLink
		{
			OutOperationId = outOperation.Id,
			InOperationId = inOperation.Id,
			Method = LinkMethod.Manual,
			Status = LinkStatus.Active,
			Confidence = 1,
			CreatedAt = DateTime.UtcNow,
		});

		// Types are reapplied only after the link changes are saved.
		await _db.SaveChangesAsync(cancellationToken);
		await _links.ApplyTypesAsync(involved.Distinct().ToList(), cancellationToken);

		return NoContent();
	}

	[HttpDelete("{id:guid}")]
	[ProducesResponseType(204)]
	[ProducesResponseType(404)]
	public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
	{
		var link = await _db.OperationLinks.SingleOrDefaultAsync(item => item.PublicId == id, cancellationToken)
			?? throw new HttpException(404, "Link not found.");

		// A manual link is deleted outright. An automatic one stays in the table as Rejected,
		// which also keeps it out of Candidates.
		if (link.Method == LinkMethod.Manual)
			_db.OperationLinks.Remove(link);
		else
			link.Status = LinkStatus.Rejected;

		await _db.SaveChangesAsync(cancellationToken);
		// The ids are still readable from the in-memory entity after it is removed.
		await _links.ApplyTypesAsync(new[] { link.OutOperationId, link.InOperationId }, cancellationToken);

		return NoContent();
	}

	/// <summary>Re-runs the whole pass, for links that arrived after the ledger did.</summary>
	[HttpPost("run")]
	[ProducesResponseType<JobStartedDto>(202)]
	public ActionResult<JobStartedDto> Run() => Accepted(new JobStartedDto
	{
		JobId = _jobs.Enqueue<LinkBridgesJob>(job => job.ExecuteAsync(CancellationToken.None)),
	});

	private async Task<Operation> FindAsync(Guid id, CancellationToken cancellationToken)
		=> await _db.Operations.SingleOrDefaultAsync(item => item.PublicId == id, cancellationToken)
			?? throw new HttpException(404, "Operation not found.");
}

/// <summary>
/// Both Guids are PublicIds, resolved to operations through FindAsync, which returns 404 if either
/// is unknown.
/// </summary>
public class OperationLinkRequest
{
	public Guid OutOperationId { get; set; }

	public Guid InOperationId { get; set; }
}
