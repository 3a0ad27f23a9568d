/*
 * Lists, creates, updates and deletes user-made contract labels over HTTP, storing them through
 * the EF Core context. Create resolves the chain and normalizes the address before it refuses a
 * second label for the same chain and address. Update changes only the protocol and kind, and it
 * marks the label manual. After each successful save, a reclassification job is queued in the
 * background. Bad input, missing labels and duplicates surface as HttpException with status 400,
 * 404 or 409.
 */
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Tally.Data;
using Tally.Domain.Chains;
using Tally.Domain.Labels;
using Tally.Domain.Wallets;
using Tally.Server.Jobs;

namespace Tally.Server.Controllers;

/// <summary>User-made labels for contracts the built-in catalogue doesn't recognise.</summary>
[ApiController]
[Route("api/contract-labels")]
public class ContractLabelsController : ControllerBase
{
	private readonly TallyDbContext _db;
	private readonly IBackgroundJobClient _jobs;

	public ContractLabelsController(TallyDbContext db, IBackgroundJobClient jobs)
	{
		_db = db;
		_jobs = jobs;
	}

	[HttpGet]
	public async Task<ActionResult<List<ContractLabelDto>>> List(CancellationToken cancellationToken)
	{
		// Rows are only mapped to DTOs, so change tracking is skipped. Sorting by chain, then
		// protocol, then address gives a stable listing order.
		var labels = await _db.ContractLabels.AsNoTracking()
			.OrderBy(label => label.Chain)
			.ThenBy(label => label.Protocol)
			.ThenBy(label => label.Address)
			.ToListAsync(cancellationToken);

		return labels.Select(ContractLabelDto.From).ToList();
	}

	[HttpPost]
	[ProducesResponseType<ContractLabelDto>(201)]
	[ProducesResponseType(400)]
	[ProducesResponseType(409)]
	public async Task<ActionResult<ContractLabelDto>> Create([FromBody] ContractLabelRequest request, CancellationToken cancellationToken)
	{
		var (chain, address, protocol) = Validate(request);
		// The comparison uses the catalogue key and the normalized address from Validate, so two
		// spellings of one address count as the same contract.
		if (await _db.ContractLabels.AnyAsync(label => label.Chain == chain && label.Address == address, cancellationToken))
			throw new HttpException(409, "This contract already has a label.");

		var created = new ContractLabel { Chain = chain, Address = address, Protocol = protocol, Kind = request.Kind, Source = LabelSource.Manual };
		_db.ContractLabels.Add(created);
		await _db.SaveChangesAsync(cancellationToken);

		// The job is queued only after SaveChangesAsync returns, so a failed save throws before
		// any job is queued.
		Reclassify();

		// The Location header points at List with no route values, because the controller has no
		// single-label GET.
		return CreatedAtAction(nameof(List), null, ContractLabelDto.From(created));
	}

	[HttpPut("{id:guid}")]
	[ProducesResponseType<ContractLabelDto>(200)]
	[ProducesResponseType(400)]
	[ProducesResponseType(404)]
	public async Task<ActionResult<ContractLabelDto>> Update(Guid id, [FromBody] ContractLabelRequest request, CancellationToken cancellationToken)
	{
		// Chain and Address in the request are ignored here, so moving a label to another contract
		// takes a delete and a create.
		var label = await FindAsync(id, cancellationToken);

		label.Protocol = RequireProtocol(request.Protocol);
		label.Kind = request.Kind;
		// What the user sets is authoritative: a catalogue hit no longer overrides it.
		label.Source = LabelSource.Manual;

		await _db.SaveChangesAsync(cancellationToken);

		Reclassify();

		return ContractLabelDto.From(label);
	}

	[HttpDelete("{id:guid}")]
	[ProducesResponseType(204)]
	[ProducesResponseType(404)]
	public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
	{
		_db.ContractLabels.Remove(await FindAsync(id, cancellationToken));
		await _db.SaveChangesAsync(cancellationToken);

		Reclassify();

		return NoContent();
	}

	/// <summary>
	/// CancellationToken.None is passed because the queued job runs outside this request.
	/// </summary>
	private void Reclassify() => _jobs.Enqueue<ReclassifyJob>(job => job.ExecuteAsync(CancellationToken.None));

	/// <summary>
	/// Labels are looked up by PublicId, the Guid that the DTO exposes as Id, not by the internal
	/// key.
	/// </summary>
	private async Task<ContractLabel> FindAsync(Guid id, CancellationToken cancellationToken)
		=> await _db.ContractLabels.SingleOrDefaultAsync(label => label.PublicId == id, cancellationToken)
			?? throw new HttpException(404, "Contract label not found.");

	private static (string Chain, string Address, string Protocol) Validate(ContractLabelRequest request)
	{
		// The stored chain is the catalogue entry's Key, not the raw request text.
		var chain = ChainCatalog.Find(request.Chain)
			?? throw new HttpException(400, $"Unknown chain '{request.Chain}'.");

		// The chain's family selects the address format, and a null result means the address is
		// invalid for that family.
		var address = WalletAddresses.Normalize(chain.Family, request.Address)
			?? throw new HttpException(400, $"'{request.Address}' is not a valid {chain.Family} address.");

		return (chain.Key, address, RequireProtocol(request.Protocol));
	}

	private static string RequireProtocol(string? protocol)
	{
		// Trimming comes first, so a whitespace-only name is rejected and the length is measured
		// without padding, e.g. " Aave " is stored as "Aave".
		var value = protocol?.Trim();

		return string.IsNullOrEmpty(value) || value.Length > ContractLabel.ProtocolMaxLength
			? throw new HttpException(400, "The protocol name is required (at most 100 characters).")
			: value;
	}
}

/// <summary>
/// Create reads every field. Update reads only Protocol and Kind.
/// </summary>
public class ContractLabelRequest
{
	public string? Chain { get; set; }

	public string? Address { get; set; }

	public string? Protocol { get; set; }

	public ContractKind Kind { get; set; }
}

public class ContractLabelDto
{
	public Guid Id { get; set; }

	public string Chain { get; set; } = null!;

	public string Address { get; set; } = null!;

	public string Protocol { get; set; } = null!;

	public ContractKind Kind { get; set; }

	public LabelSource Source { get; set; }

	public static ContractLabelDto From(ContractLabel label) => new()
	{
		Id = label.PublicId, Chain = label.Chain, Address = label.Address,
		Protocol = label.Protocol, Kind = label.Kind, Source = label.Source,
	};
}
