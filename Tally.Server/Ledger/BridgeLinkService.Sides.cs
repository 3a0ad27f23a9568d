using Microsoft.EntityFrameworkCore;
using Tally.Domain.Operations;

namespace Tally.Server.Ledger;

public partial class BridgeLinkService
{
    /// <summary>How far apart in time two halves of a bridge may be; the default of bridges.window.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(2);

    /// <summary>
    /// The operations of the given types that no active link has taken, each cut to its bridge
    /// side: the asset that moved the most in the given direction, fees left out.
    /// </summary>
    private async Task<List<Candidate>> SidesAsync(OperationType[] types, HashSet<long> taken, bool isOut, CancellationToken cancellationToken)
    {
        var operations = await _db.Operations.AsNoTracking()
            .Where(operation => types.Contains(operation.Type) && !taken.Contains(operation.Id))
            .Include(operation => operation.Flows).ThenInclude(flow => flow.Asset)
            .ToListAsync(cancellationToken);

        var candidates = new List<Candidate>();
        foreach (var operation in operations)
        {
            var moved = operation.Flows.Where(flow => !flow.IsFee && (isOut ? flow.Amount < 0 : flow.Amount > 0))
                .GroupBy(flow => BridgeMatcher.CanonicalSymbol(flow.Asset.Symbol))
                .Where(group => group.Key is not null)
                .Select(group => (Asset: group.Key!, Amount: Math.Abs(group.Sum(flow => flow.Amount))))
                .OrderByDescending(item => item.Amount)
                .FirstOrDefault();
            if (moved.Asset is null) continue;
            candidates.Add(new Candidate(new BridgeSide(operation.Id, operation.Chain, operation.Time, moved.Asset, moved.Amount),
                operation.Hash, operation.Protocol ?? ""));
        }
        return candidates;
    }
}
