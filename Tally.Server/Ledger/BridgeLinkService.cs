/*
 * Pairs outgoing transfers (bridge-outs and withdrawals) with incoming ones (bridge-ins and
 * unknown operations) and records each pair as an active link. Existing links are read first so
 * that actively linked operations and rejected pairs are left alone. LI.FI sides are resolved
 * through the LI.FI status API. The remaining sides go to the heuristic matcher. After the new
 * links are saved, ApplyTypesAsync recomputes the types of every operation involved.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Tally.Chains;
using Tally.Chains.Bridges;
using Tally.Data;
using Tally.Domain;
using Tally.Domain.Chains;
using Tally.Domain.Operations;
using Tally.Domain.Prices;
using Tally.Server.Settings;

namespace Tally.Server.Ledger;

public partial class BridgeLinkService(TallyDbContext _db, ISettings _settings, IHttpClientFactory _httpClientFactory, ILogger<BridgeLinkService> _logger)
{
    /// <summary>
    /// Withdrawals are also considered as outgoing sides. Linking one as outgoing lets
    /// EffectiveType turn it into BridgeOut.
    /// </summary>
    private static readonly OperationType[] _outTypes = [OperationType.BridgeOut, OperationType.Withdrawal];
    /// <summary>
    /// Unknown operations are also considered as incoming sides. Linking one as incoming lets
    /// EffectiveType turn it into BridgeIn.
    /// </summary>
    private static readonly OperationType[] _inTypes = [OperationType.BridgeIn, OperationType.Unknown];

    public async Task<LinkResult> LinkAsync(CancellationToken cancellationToken)
    {
        // Active links mark operations as taken. Rejected links are kept as exact out/in pairs, so
        // each side of a rejected pair can still be linked to a different partner.
        var links = await _db.OperationLinks.AsNoTracking().ToListAsync(cancellationToken);
        var linkedOut = links.Where(link => link.Status == LinkStatus.Active).Select(link => link.OutOperationId).ToHashSet();
        var linkedIn = links.Where(link => link.Status == LinkStatus.Active).Select(link => link.InOperationId).ToHashSet();
        var rejected = links.Where(link => link.Status == LinkStatus.Rejected).Select(link => (link.OutOperationId, link.InOperationId)).ToHashSet();

        // The ids that are already actively linked are passed in alongside the accepted types for
        // each direction.
        var outs = await SidesAsync(_outTypes, linkedOut, true, cancellationToken);
        var ins = await SidesAsync(_inTypes, linkedIn, false, cancellationToken);
        var created = new List<OperationLink>();

        // Uses the HTTP client registered under the price service's name, with the LI.FI base URL
        // taken from settings.
        var lifi = new LifiClient(_httpClientFactory.CreateClient(PriceService.HttpClientName), _settings.Get<string>(SettingKeys.BridgesLifiUrl));

        // LI.FI is identified by the destination transaction, which links operations directly.
        foreach (var outSide in outs.Where(side => side.Protocol == "LI.FI").ToList())
        {
            LifiStatus status;

            try
            {
                status = await lifi.GetStatusAsync(outSide.Hash, cancellationToken);
            }
            catch (ChainProviderException ex)
            {
                _logger.LogWarning("LI.FI status unavailable: {Error}", ex.Message);
                // The first provider failure stops every remaining LI.FI lookup. Those sides stay
                // in outs and fall through to heuristic matching.
                break;
            }

            // An absent or unrecognised receiving chain id leaves chain null.
            var chain = status?.ReceivingChainId is { } receivingChainId ? ChainCatalog.ByLifiChainId(receivingChainId) : null;

            // Only finished transfers that name a known chain and a destination hash go on. A
            // pending transfer, for example, is skipped and stays in outs.
            if (status?.Status != "DONE" || chain is null || status.ReceivingTxHash is null)
            {
                continue;
            }

            // Hashes on EVM chains are lowercased before the lookup; hashes from other chain
            // families are used exactly as returned.
            var hash = chain.Family == ChainFamily.Evm ? status.ReceivingTxHash.ToLowerInvariant() : status.ReceivingTxHash;
            // Yields null when no operation matches this chain and hash, and throws if more than
            // one matches.
            var inId = await _db.Operations.Where(operation => operation.Chain == chain.Key && operation.Hash == hash).Select(operation => (long?)operation.Id).SingleOrDefaultAsync(cancellationToken);

            if (inId is { } target && !linkedIn.Contains(target) && !rejected.Contains((outSide.Side.OperationId, target)))
            {
                created.Add(new OperationLink
                {
                    OutOperationId = outSide.Side.OperationId, InOperationId = target, Method = LinkMethod.Api,
                    Status = LinkStatus.Active, Confidence = 1, CreatedAt = DateTime.UtcNow,
                });
                // Marking the target here stops a later LI.FI side in this loop from claiming the
                // same incoming operation.
                linkedIn.Add(target);
                // Removing the side keeps it out of heuristic matching. The loop walks a ToList
                // copy, so removing from outs during iteration is allowed.
                outs.Remove(outSide);
            }
        }

        // Captured before the heuristic links are appended, so the result can report the two
        // methods separately.
        var byApi = created.Count;
        // The tolerance setting is read as a double and converted to decimal. Incoming sides
        // claimed by LI.FI are excluded.
        var matches = BridgeMatcher.Match(outs.Select(side => side.Side), ins.Where(side => !linkedIn.Contains(side.Side.OperationId)).Select(side => side.Side),
            _settings.Get<TimeSpan>(SettingKeys.BridgesWindow), (decimal)_settings.Get<double>(SettingKeys.BridgesTolerance));

        // Rejected pairs are filtered out only after matching, so the matcher's output is used
        // as-is apart from them.
        foreach (var match in matches.Where(match => !rejected.Contains((match.OutOperationId, match.InOperationId))))
        {
            created.Add(new OperationLink
            {
                OutOperationId = match.OutOperationId, InOperationId = match.InOperationId, Method = LinkMethod.Heuristic,
                Status = LinkStatus.Active, Confidence = match.Confidence, CreatedAt = DateTime.UtcNow,
            });
        }

        // With nothing created, nothing is saved and no types are recomputed.
        if (created.Count > 0)
        {
            _db.OperationLinks.AddRange(created);
            await _db.SaveChangesAsync(cancellationToken);
            // Types are applied only after saving, because ApplyTypesAsync reads the active links
            // back from the database.
            await ApplyTypesAsync(created.SelectMany(link => (long[])[link.OutOperationId, link.InOperationId]).ToList(), cancellationToken);
        }

        return new LinkResult(byApi, created.Count - byApi);
    }

    /// <summary>
    /// Ties a side to the hash and protocol used for the LI.FI lookup.
    /// </summary>
    private sealed record Candidate(BridgeSide Side, string Hash, string Protocol);

    // Link-derived types follow the links, but a manual override remains authoritative.
    public async Task ApplyTypesAsync(IReadOnlyCollection<long> operationIds, CancellationToken cancellationToken)
    {
        var operations = await _db.Operations.Where(operation => operationIds.Contains(operation.Id)).ToListAsync(cancellationToken);
        // Overrides that set an explicit type are keyed by chain and hash, and their operations
        // are skipped.
        var corrected = (await _db.OperationOverrides.Where(item => item.Type != null).Select(item => new { item.Chain, item.Hash }).ToListAsync(cancellationToken))
            .Select(item => (item.Chain, item.Hash)).ToHashSet();
        var links = await _db.OperationLinks.Where(link => link.Status == LinkStatus.Active && (operationIds.Contains(link.OutOperationId) || operationIds.Contains(link.InOperationId)))
            .ToListAsync(cancellationToken);

        // The type is always derived from DetectedType. A Withdrawal whose out-link is no longer
        // active therefore reverts to Withdrawal.
        foreach (var operation in operations.Where(operation => !corrected.Contains((operation.Chain, operation.Hash))))
        {
            // Any active link counts, including links created before this call.
            operation.Type = EffectiveType(operation.DetectedType, links.Any(link => link.InOperationId == operation.Id), links.Any(link => link.OutOperationId == operation.Id));
        }

        // Saves the tracked operations loaded above.
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Unknown linked as incoming becomes BridgeIn, and Withdrawal linked as outgoing becomes BridgeOut. If
    /// both rules could match, the Unknown rule is checked first. Every other combination keeps the
    /// detected type.
    /// </summary>
    public static OperationType EffectiveType(OperationType detected, bool linkedAsIn, bool linkedAsOut) => (detected, linkedAsIn, linkedAsOut) switch
    {
        (OperationType.Unknown, true, _) => OperationType.BridgeIn,
        (OperationType.Withdrawal, _, true) => OperationType.BridgeOut,
        _ => detected,
    };
}
