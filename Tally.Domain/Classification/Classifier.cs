using Tally.Domain.Operations;

namespace Tally.Domain.Classification;

/// <summary>Turns a transaction's chain-neutral facts into an operation type and protocol tag.
/// Pure: everything the decision needs — our addresses, known contracts, spam and ignore lists —
/// is snapshotted into the context, so the same facts and context always give the same answer.</summary>
public static class Classifier
{
    /// <summary>
    /// Order matters: a forced type beats a failed call, which beats the staking rule, then the
    /// flow-based rules; flows are built first so every outcome carries them.
    /// </summary>
    public static Classification Classify(TransactionFacts facts, ClassificationContext context)
    {
        var netByAsset = new Dictionary<(string Address, string Asset), decimal>();
        var feeByAsset = new Dictionary<(string Address, string Asset), decimal>();
        var sawSpam = false;

        // Zero-amount legs are dropped up front, so they neither net, mark spam nor name
        // counterparties for netting.
        foreach (var leg in facts.Legs.Where(leg => leg.Amount != 0))
        {
            // A wrapper nets with its native counterpart, so a wrap or unwrap nets to zero.
            var asset = context.WrappedNative.TryGetValue(leg.Asset, out var native) ? native : leg.Asset;

            // Fees are checked before the ignore and spam lists, so a fee paid in an ignored or
            // spam asset still counts.
            if (leg.Kind == LegKind.Fee)
            {
                // Count only fees that one of our own wallets paid.
                if (context.Owns(leg.From))
                    Add(feeByAsset, (leg.From, asset), -Math.Abs(leg.Amount));

                continue;
            }

            // A leg in an ignored asset is not counted at all.
            if (context.IgnoredAssets.Contains(asset))
                continue;

            var involvesUs = context.Owns(leg.From) || context.Owns(leg.To);

            // A spam asset never nets, but a spam leg touching our wallets marks the transaction
            // as possible spam.
            if (context.SpamAssets.Contains(asset))
            {
                // Only a spam leg touching our wallets sets the flag; one between outside
                // addresses leaves it unchanged.
                sawSpam |= involvesUs;
                continue;
            }

            // A leg nets against each owned wallet that appears on it.
            if (context.Owns(leg.From)) Add(netByAsset, (leg.From, asset), -leg.Amount);
            // A leg between two owned wallets nets twice, e.g. 5 from A to B gives A -5 and B +5,
            // so the asset's total is zero.
            if (context.Owns(leg.To)) Add(netByAsset, (leg.To, asset), leg.Amount);
        }

        // Ordered non-fee flows first, then by amount ascending so outflows lead, with ordinal
        // ties on address and asset for a stable order.
        var flows = netByAsset
            .Where(pair => pair.Value != 0)
            .Select(pair => new Flow(pair.Key.Address, pair.Key.Asset, pair.Value, IsFee: false))
            .Concat(feeByAsset
                .Where(pair => pair.Value != 0)
                .Select(pair => new Flow(pair.Key.Address, pair.Key.Asset, pair.Value, IsFee: true)))
            .OrderBy(flow => flow.IsFee)
            .ThenBy(flow => flow.Amount)
            .ThenBy(flow => flow.Address, StringComparer.Ordinal)
            .ThenBy(flow => flow.Asset, StringComparer.Ordinal)
            .ToList();

        // Direction is judged per asset over all our wallets, so moves between our own wallets
        // cancel out here.
        var assets = netByAsset
            .GroupBy(pair => pair.Key.Asset)
            .ToDictionary(group => group.Key, group => group.Sum(pair => pair.Value));
        var outgoing = assets.Where(pair => pair.Value < 0).Select(pair => pair.Key).ToHashSet();
        var incoming = assets.Where(pair => pair.Value > 0).Select(pair => pair.Key).ToHashSet();

        // Protocol falls back from the called contract to the first known outside counterparty to
        // the provider's tag; it may end up null.
        var target = context.Contract(facts.To);
        var primary = target?.Protocol
            ?? Counterparties(facts, context).Select(context.Contract).FirstOrDefault(known => known is not null)?.Protocol
            ?? facts.ProviderProtocol;

        // A type forced by the provider wins.
        if (facts.ForcedType is { } forced)
            return new Classification(forced, forced is OperationType.Error or OperationType.ContractCall, primary, flows);

        // A failed call is typed as a contract call and hidden, whatever moved.
        if (facts.Failed)
            return new Classification(OperationType.ContractCall, Hidden: true, primary, flows);

        // A call to a staking contract is typed by its method name.
        if (target is { Kind: Labels.ContractKind.Staking })
            return new Classification(StakingType(facts.Method, outgoing.Count > 0, incoming.Count > 0), Hidden: false, primary, flows);

        // Nothing net in or out across our wallets.
        if (outgoing.Count == 0 && incoming.Count == 0)
        {
            // Some wallet still moved by a nonzero amount, so value only shifted between our own
            // wallets.
            if (netByAsset.Values.Any(amount => amount != 0))
                return new Classification(OperationType.InternalTransfer, Hidden: false, primary, flows);

            return sawSpam
                ? new Classification(OperationType.Spam, Hidden: true, primary, flows)
                : new Classification(OperationType.ContractCall, Hidden: true, primary, flows);
        }

        // One asset left and another arrived: a swap.
        if (outgoing.Count > 0 && incoming.Count > 0)
            return new Classification(OperationType.Swap, Hidden: false, primary, flows);

        // Only value left us.
        if (outgoing.Count > 0)
        {
            // Value leaving through or to a bridge contract is a bridge-out.
            var viaBridge = target?.Kind == Labels.ContractKind.Bridge
                ? target
                : facts.Legs
                    .Where(leg => context.Owns(leg.From) && !context.Owns(leg.To))
                    .Select(leg => context.Contract(leg.To))
                    .FirstOrDefault(known => known?.Kind == Labels.ContractKind.Bridge);

            // A bridge-out carries the bridge's protocol rather than the primary one.
            return viaBridge is null
                ? new Classification(OperationType.Withdrawal, Hidden: false, primary, flows)
                : new Classification(OperationType.BridgeOut, Hidden: false, viaBridge.Protocol, flows);
        }

        // Value arriving from a bridge contract, or through a call to one, is a bridge-in.
        if (facts.Legs.Where(leg => context.Owns(leg.To) && !context.Owns(leg.From))
                .Select(leg => context.Contract(leg.From))
                .FirstOrDefault(known => known?.Kind == Labels.ContractKind.Bridge)
            is { } inBridge)
            return new Classification(OperationType.BridgeIn, Hidden: false, inBridge.Protocol, flows);

        // Checked after the leg scan, so a bridge found on an incoming leg sets the protocol
        // first.
        if (target is { Kind: Labels.ContractKind.Bridge } bridge)
            return new Classification(OperationType.BridgeIn, Hidden: false, bridge.Protocol, flows);

        return new Classification(OperationType.Deposit, Hidden: false, primary, flows);
    }

    /// <summary>
    /// Only transfer legs count; owned and null addresses are dropped and repeats removed in
    /// first-seen order.
    /// </summary>
    private static IEnumerable<string> Counterparties(TransactionFacts facts, ClassificationContext context) =>
        facts.Legs
            .Where(leg => leg.Kind == LegKind.Transfer)
            .SelectMany(leg => new[] { leg.From, leg.To })
            .Where(address => address is not null && !context.Owns(address))
            .Distinct(StringComparer.Ordinal);

    /// <summary>Maps a staking method name to an operation type; without a known word, falls
    /// back on whether value left or arrived.</summary>
    private static OperationType StakingType(string? method, bool hasOut, bool hasIn)
    {
        // A null method becomes empty text, so no prefix matches and the fallback decides.
        var name = method?.Trim().ToLowerInvariant() ?? "";

        // Unstake prefixes are tested before stake ones, so "undelegate" does not match
        // "delegate"-style rules by accident and "unstake" never reads as a stake.
        if (name.StartsWith("undelegate") || name.StartsWith("unstake") || name.StartsWith("deactivate"))
            return OperationType.Unstake;

        if (name.StartsWith("delegate") || name.StartsWith("redelegate") || name.StartsWith("restake")
            || name.StartsWith("stake") || name.StartsWith("init"))
            return OperationType.Stake;

        if (name.StartsWith("claim") || name.StartsWith("withdraw"))
            return OperationType.Withdraw;

        // No recognisable method word: value out means staking, value in means a claim or exit.
        return hasOut ? OperationType.Stake : hasIn ? OperationType.Withdraw : OperationType.ContractCall;
    }

    /// <summary>
    /// A missing key starts from zero.
    /// </summary>
    private static void Add(Dictionary<(string, string), decimal> totals, (string Address, string Asset) key, decimal amount) =>
        totals[key] = totals.GetValueOrDefault(key) + amount;
}
