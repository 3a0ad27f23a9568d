/*
 * Serves the HTTP endpoints that list, register, edit, delete and sync wallets, reading and
 * writing wallets and their per-chain rows through the database context. Create and Update check
 * their input with RequireLabel and RequireChains. Update, Delete and Sync load the wallet by its
 * public Guid through FindAsync, which answers 404 when no wallet matches. Changes are saved
 * before background jobs are queued: creating or deleting queues a reclassification, and creating
 * or syncing queues one sync job per enabled chain. Wallet responses are built with
 * WalletDto.From, so wallets are loaded together with their chains.
 */
using System.Linq.Expressions;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Tally.Data;
using Tally.Domain.Chains;
using Tally.Domain.Operations;
using Tally.Domain.Wallets;
using Tally.Server.Jobs;
using Tally.Server.Users;

namespace Tally.Server.Controllers;

[ApiController]
[Route("api/wallets")]
public class WalletsController(TallyDbContext _db, IBackgroundJobClient _jobs) : ControllerBase
{
	[HttpGet]
	public async Task<ActionResult<List<WalletDto>>> List(CancellationToken cancellationToken)
	{
		// The read is tracking-free because nothing is saved, and Chains is included so
		// WalletDto.From can list them.
		var wallets = await _db.Wallets
			.Include(wallet => wallet.Chains)
			.OrderBy(wallet => wallet.Label)
			.AsNoTracking()
			.ToListAsync(cancellationToken);
		return wallets.Select(WalletDto.From).ToList();
	}

	[HttpPost]
	[ProducesResponseType<WalletDto>(StatusCodes.Status201Created)]
	[ProducesResponseType(StatusCodes.Status400BadRequest)]
	[ProducesResponseType(StatusCodes.Status409Conflict)]
	public async Task<ActionResult<WalletDto>> Create([FromBody] WalletCreateRequest request, CancellationToken cancellationToken)
	{
		// Normalize returns null for an address invalid in the family, which becomes a 400 error.
		var address = WalletAddresses.Normalize(request.Family, request.Address)
			?? throw new HttpException(StatusCodes.Status400BadRequest, $"'{request.Address}' is not a valid {request.Family} address.");
		var label = RequireLabel(request.Label);

		// The check compares the normalized address, so two spellings that normalize alike count
		// as one duplicate.
		var duplicated = await _db.Wallets.AnyAsync(wallet => wallet.Family == request.Family && wallet.Address == address, cancellationToken);
		if (duplicated)
			throw new HttpException(StatusCodes.Status409Conflict, "This address is already registered.");

		// A null or empty Chains list selects every catalogued chain of the family; a non-empty
		// list is used as given.
		var chains = request.Chains?.Count > 0
			? request.Chains
			: ChainCatalog.OfFamily(request.Family).Select(chain => chain.Key).ToList();
		RequireChains(request.Family, chains);

		var wallet = new Wallet
		{
			Label = label,
			Family = request.Family,
			Address = address,
			CreatedAt = DateTime.UtcNow
		};
		// Distinct keeps a chain repeated in the request from getting two rows, although
		// RequireChains above still sees the raw list.
		wallet.Chains.AddRange(chains.Distinct().Select(chain => new WalletChain { Chain = chain }));
		_db.Wallets.Add(wallet);
		await _db.SaveChangesAsync(cancellationToken);

		// Jobs are queued only after the save succeeds, so a failed insert queues nothing;
		// CancellationToken.None is passed because the jobs outlive the request.
		_jobs.Enqueue<ReclassifyJob>(job => job.ExecuteAsync(CancellationToken.None));
		// Runs after saving, so the chain Ids handed to the jobs are the saved rows' Ids.
		EnqueueSync(wallet);

		return CreatedAtAction(nameof(List), null, WalletDto.From(wallet));
	}

	[HttpPut("{id:guid}")]
	[ProducesResponseType<WalletDto>(StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status400BadRequest)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	public async Task<ActionResult<WalletDto>> Update(Guid id, [FromBody] WalletUpdateRequest request, CancellationToken cancellationToken)
	{
		var wallet = await FindAsync(id, cancellationToken);
		wallet.Label = RequireLabel(request.Label);

		// A null Chains list makes this a label-only update. Listed chains are added or toggled,
		// and chains left out keep their rows unchanged, since none are ever removed.
		if (request.Chains != null)
		{
			RequireChains(wallet.Family, request.Chains.Select(chain => chain.Chain).ToList());
			foreach (var item in request.Chains)
			{
				// Matching is by chain key, so {"chain":"x","enabled":false} disables an existing
				// "x" row or adds "x" already disabled.
				var existing = wallet.Chains.FirstOrDefault(chain => chain.Chain == item.Chain);
				if (existing == null)
					wallet.Chains.Add(new WalletChain { Chain = item.Chain, Enabled = item.Enabled });
				else
					existing.Enabled = item.Enabled;
			}
		}

		await _db.SaveChangesAsync(cancellationToken);
		return WalletDto.From(wallet);
	}

	[HttpDelete("{id:guid}")]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	[ProducesResponseType(StatusCodes.Status409Conflict)]
	public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
	{
		var wallet = await FindAsync(id, cancellationToken);

		// A wallet that already has movements can't be removed; its chains can be disabled instead.
		var withMovements = await _db.OperationFlows.AnyAsync(flow => flow.WalletId == wallet.Id, cancellationToken);
		if (withMovements)
			throw new HttpException(StatusCodes.Status409Conflict, "The wallet has movements: disable its chains instead.");

		// Deletion is reached only when no operation flow references the wallet.
		_db.Wallets.Remove(wallet);
		await _db.SaveChangesAsync(cancellationToken);
		// Reclassification is queued after the removal is saved.
		_jobs.Enqueue<ReclassifyJob>(job => job.ExecuteAsync(CancellationToken.None));
		return NoContent();
	}

	[HttpPost("{id:guid}/sync")]
	[ProducesResponseType(StatusCodes.Status202Accepted)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	public async Task<IActionResult> Sync(Guid id, CancellationToken cancellationToken)
	{
		var wallet = await FindAsync(id, cancellationToken);
		// Only enabled chains are queued, so a wallet whose chains are all disabled still gets 202
		// with no jobs.
		EnqueueSync(wallet);
		return Accepted();
	}

	private void EnqueueSync(Wallet wallet)
	{
		foreach (var chain in wallet.Chains.Where(chain => chain.Enabled))
		{
			// Copying the Id into a local gives each iteration's job expression its own value to
			// store.
			var walletChainId = chain.Id;
			_jobs.Enqueue<SyncWalletChainJob>(job => job.ExecuteAsync(walletChainId, CancellationToken.None));
		}
	}

	private async Task<Wallet> FindAsync(Guid id, CancellationToken cancellationToken)
	{
		// The lookup uses PublicId, the Guid exposed as WalletDto.Id, and includes Chains so
		// callers can edit them.
		return await _db.Wallets.Include(wallet => wallet.Chains).SingleOrDefaultAsync(wallet => wallet.PublicId == id, cancellationToken)
			?? throw new HttpException(StatusCodes.Status404NotFound, "Wallet not found.");
	}

	private static string RequireLabel(string label)
	{
		var trimmed = label?.Trim();
		// Null, blank or whitespace-only labels fail, as does any label longer than 100 characters
		// after trimming, such as a 101-character name.
		if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 100)
			throw new HttpException(StatusCodes.Status400BadRequest, "The label is required (at most 100 characters).");
		return trimmed;
	}

	private static void RequireChains(ChainFamily family, IReadOnlyCollection<string> chains)
	{
		var unknown = chains.Where(chain =>
		{
			var info = ChainCatalog.Find(chain);
			// A key missing from the catalog and a key of another family both count as unknown,
			// and all of them are listed in one 400 message.
			return info == null || info.Family != family;
		}).ToList();
		if (unknown.Count > 0)
			throw new HttpException(StatusCodes.Status400BadRequest, $"Not a {family} chain: {string.Join(", ", unknown)}.");
	}
}

public class WalletCreateRequest
{
	public string Label { get; set; }
	public ChainFamily Family { get; set; }
	public string Address { get; set; }

	// What to track it on (defaults to every chain of that family).
	public List<string>? Chains { get; set; }
}

public class WalletUpdateRequest
{
	public string Label { get; set; }
	public List<WalletChainRequest>? Chains { get; set; }
}

public class WalletChainRequest
{
	public string Chain { get; set; }
	public bool Enabled { get; set; }
}

public class WalletDto
{
	public Guid Id { get; set; }
	public string Label { get; set; }
	public ChainFamily Family { get; set; }
	public string Address { get; set; }
	public DateTime CreatedAt { get; set; }
	public List<WalletChainDto> Chains { get; set; }

	/// <summary>
	/// Chains are ordered by key, and the result is complete only when the wallet's chains were
	/// loaded.
	/// </summary>
	public static WalletDto From(Wallet wallet) => new()
	{
		Id = wallet.PublicId,
		Label = wallet.Label,
		Family = wallet.Family,
		Address = wallet.Address,
		CreatedAt = wallet.CreatedAt,
		Chains = wallet.Chains.OrderBy(chain => chain.Chain).Select(chain => new WalletChainDto
		{
			Chain = chain.Chain,
			Enabled = chain.Enabled,
			SyncedThroughBlock = chain.SyncedThroughBlock,
			LastSyncedAt = chain.LastSyncedAt,
			LastSyncAttemptAt = chain.LastSyncAttemptAt,
			LastSyncError = chain.LastSyncError
		}).ToList()
	};
}

public class WalletChainDto
{
	public string Chain { get; set; }
	public bool Enabled { get; set; }
	public long? SyncedThroughBlock { get; set; }
	public DateTime? LastSyncedAt { get; set; }
	public DateTime? LastSyncAttemptAt { get; set; }
	public string LastSyncError { get; set; }
}
