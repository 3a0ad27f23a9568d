using Tally.Domain.Classification;
using Tally.Domain.Labels;
using Tally.Domain.Operations;

namespace Tally.Tests;

public class ClassifierTests
{
    private const string Me = "0xme", Other = "0xother", Mine2 = "0xme2", Bridge = "0xbridge", Hub = "0xhub", Weth = "0xweth";

    private static readonly ClassificationContext Context = new()
    {
        OwnedAddresses = new HashSet<string> { Me, Mine2 },
        Contracts = new Dictionary<string, KnownContract>
        {
            [Bridge] = new("LI.FI", ContractKind.Bridge),
            [Hub] = new("StakeHub", ContractKind.Staking),
        },
        SpamAssets = new HashSet<string> { "0xspam" },
        WrappedNative = new Dictionary<string, string> { [Weth] = "native" },
    };

    private static Classification Classify(string? to, IReadOnlyList<Leg> legs, bool failed = false, string? method = null, OperationType? forced = null) =>
        Classifier.Classify(new TransactionFacts("bsc", "0xh", DateTime.UtcNow, Me, to, method, failed, legs, null, forced), Context);

    [Fact]
    public void Flow_rules_give_deposit_withdrawal_swap_internal_and_bridges()
    {
        Assert.Equal(OperationType.Deposit, Classify(Me, [new("native", 1, Other, Me)]).Type);
        Assert.Equal(OperationType.Withdrawal, Classify(Other, [new("native", 1, Me, Other)]).Type);
        Assert.Equal(OperationType.Swap, Classify(Other, [new("native", 1, Me, Other), new("0xusdt", 300, Other, Me)]).Type);

        var moved = Classify(Mine2, [new("native", 5, Me, Mine2), new("native", 0.1m, Me, "", LegKind.Fee)]);
        Assert.Equal(OperationType.InternalTransfer, moved.Type);
        Assert.Equal([(Me, -5m, false), (Mine2, 5m, false), (Me, -0.1m, true)], moved.Flows.Select(flow => (flow.Address, flow.Amount, flow.IsFee)));

        var bridgeOut = Classify(Other, [new("0xusdt", 10, Me, Bridge)]);
        Assert.Equal((OperationType.BridgeOut, "LI.FI"), (bridgeOut.Type, bridgeOut.Protocol));
        Assert.Equal(OperationType.BridgeIn, Classify(Other, [new("0xusdt", 10, Bridge, Me)]).Type);
    }

    [Fact]
    public void Failed_forced_spam_and_empty_transactions_are_hidden()
    {
        var failed = Classify(Other, [new("native", 1, Me, Other), new("native", 0.01m, Me, "", LegKind.Fee)], failed: true);
        Assert.True(failed is { Type: OperationType.ContractCall, Hidden: true });
        Assert.True(Classify(Other, [], forced: OperationType.Error).Hidden);
        Assert.False(Classify(Other, [], forced: OperationType.StakingReward).Hidden);
        Assert.True(Classify(Other, [new("0xspam", 1000, Other, Me)]) is { Type: OperationType.Spam, Hidden: true, Flows.Count: 0 });
        Assert.True(Classify(Other, [new("native", 1, Me, Weth), new(Weth, 1, Weth, Me)]) is { Type: OperationType.ContractCall, Hidden: true });
    }

    [Theory]
    [InlineData("undelegate", OperationType.Unstake)]
    [InlineData("delegate", OperationType.Stake)]
    [InlineData("claimRewards", OperationType.Withdraw)]
    [InlineData(null, OperationType.Stake)]
    public void Calls_to_a_staking_contract_are_typed_by_method(string? method, OperationType expected) =>
        Assert.Equal(expected, Classify(Hub, [new("native", 1, Me, Hub)], method: method).Type);
}
