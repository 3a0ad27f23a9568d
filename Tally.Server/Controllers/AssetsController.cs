using Microsoft.AspNetCore.Mvc;
using Tally.Data;
using Tally.Domain.Assets;
using Microsoft.EntityFrameworkCore;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Hangfire;
using Tally.Server.Jobs;
using Tally.Server.Ledger;

namespace Tally.Server.Controllers;

/// <summary>
/// Per-chain catalogue: spam flags and price-overrides, both overriding what the system
/// decided. Nothing recorded for a chain means no one has ever opened its wallet page —
/// syncs create assets on demand after the page exists.
/// </summary>
[ApiController]
[Route("api/assets")]
public class AssetsController(TallyDbContext _db, IBackgroundJobClient _jobs) : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<List<AssetDto>>> List([FromQuery] string? chain, CancellationToken cancellationToken)
    {
        var query = _db.Assets.AsNoTracking();
        if (!string.IsNullOrEmpty(chain))
        {
            query = query.Where(asset => asset.Chain == chain);
        }

        var assets = await query
            .OrderBy(asset => asset.Chain)
            .ThenBy(asset => asset.IsSpam)
            .ThenBy(asset => asset.Symbol)
            .ToListAsync(cancellationToken);

        return assets.Select(AssetDto.From).ToList();
    }

    [HttpPut("{id:guid}")]
    [ProducesResponseType<AssetDto>(200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<AssetDto>> Update(Guid id, [FromBody] AssetUpdateRequest request, CancellationToken cancellationToken)
    {
        var asset = await _db.Assets.SingleOrDefaultAsync(item => item.PublicId == id, cancellationToken)
            ?? throw new HttpException(StatusCodes.Status404NotFound, "Asset not found.");

        var priceId = string.IsNullOrWhiteSpace(request.PriceId) ? null : request.PriceId.Trim();
        if (priceId?.Length > Asset.PriceIdMaxLength || priceId?.Contains(':') == false)
        {
            throw new HttpException(StatusCodes.Status400BadRequest, "The price id looks like 'chain:0x…' or 'coingecko:id'.");
        }

        if (request.PriceId != null && priceId != asset.PriceId)
        {
            asset.PriceId = priceId;

            // The override changes history, not just the future: nothing prices later, and
            // the recorded prices of the old override would keep showing. The backfill job
            // reprices what came up empty — right now, or next night.
            await _db.Prices.Where(price => price.AssetId == asset.Id).ExecuteDeleteAsync(cancellationToken);
            await _db.SaveChangesAsync(cancellationToken);

            _jobs.Enqueue<BackfillPricesJob>(job => job.ExecuteAsync(CancellationToken.None));
        }

        if (request.IsSpam is { } isSpam && (asset.IsSpam != isSpam || !asset.SpamSetManually))
        {
            asset.IsSpam = isSpam;
            asset.SpamSetManually = true;
            await _db.SaveChangesAsync(cancellationToken);

            // On-the-fly accounts taken on their word (classification) vanish or come back;
            // everything already decided is replayed by the reclassification itself.
            _jobs.Enqueue<ReclassifyJob>(job => job.ExecuteAsync(CancellationToken.None));
        }

        return AssetDto.From(asset);
    }
}

public class AssetUpdateRequest
{
    public bool? IsSpam { get; set; }

    /// <summary>Null or empty removes the override. 200 chars caps the row; the "chain:id" shape what the page speaks.</summary>
    public string? PriceId { get; set; }
}

public class AssetDto
{
    public Guid Id { get; set; }
    public string Chain { get; set; } = default!;
    public string? Contract { get; set; }

    public string Symbol { get; set; } = default!;
    public string Name { get; set; } = default!;
    public int Decimals { get; set; }

    public bool IsSpam { get; set; }
    public bool SpamSetManually { get; set; }
    public bool IsStakingShare { get; set; }

    public string? PriceId { get; set; }

    /// <summary>Override or provider-catalogue preset — what pricing actually uses (null: none).</summary>
    public string? EffectivePriceId { get; set; }

    public static AssetDto From(Asset asset) => new()
    {
        Id = asset.PublicId,
        Chain = asset.Chain,
        Contract = asset.Contract,
        Symbol = asset.Symbol,
        Name = asset.Name,
        Decimals = asset.Decimals,
        IsSpam = asset.IsSpam,
        SpamSetManually = asset.SpamSetManually,
        IsStakingShare = asset.IsStakingShare,
        PriceId = asset.PriceId,
        EffectivePriceId = PriceService.PriceIdOf(asset)
    };
}
