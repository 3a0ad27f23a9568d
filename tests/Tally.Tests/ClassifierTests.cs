/*
 * Checks the classifier on its own, without the server. A shared context names the owned address,
 * a bridge contract, a staking contract, one spam asset and a wrapped token that maps to the
 * native coin. Each test builds transaction facts from its legs and checks the type, the protocol
 * and whether the result is hidden.
 */
using Tally.Domain.Classification;
using Tally.Domain.Labels;
using Tally.Domain.Operations;

namespace Tally.Tests;

public class ClassifierTests
{
    /// <summary>
    /// Short fake addresses. They only need to match the keys of the context below.
    /// </summary>
    private const string Me = "0xme", Other = "0xother", Bridge = "0xbridge", Hub = "0xhub", Weth = "0xweth";

    private static readonly ClassificationContext Context = new()
    {
        OwnedAddresses = new HashSet<string> { Me },
        Contracts = new Dictionary<string, KnownContract>
        {
            [Bridge] = new("LI.FI", ContractKind.Bridge),
            [Hub] = new("StakeHub", ContractKind.Staking),
        },
        SpamAssets = new HashSet<string> { "0xspam" },
        WrappedNative = new Dictionary<string, string> { [Weth] = "native" },
    };

    /// <summary>
    /// Every transaction is on bsc, made now and sent by Me. Only the recipient, legs, failed flag,
    /// method and forced type change from test to test.
    /// </summary>
    private static Classification Classify(string? to, IReadOnlyList<Leg> legs, bool failed = false, string? method = null, OperationType? forced = null) =>
        Classifier.Classify(new TransactionFacts("bsc", "0xh", DateTime.UtcNow, Me, to, method, failed, legs, null, forced), Context);

    [Fact]
    public void Transfers_to_a_bridge_contract_leave_by_bridge()
    {
        // The transaction's recipient is Other, yet the token leg goes to the bridge contract. The
        // bridge-out and its protocol come from that leg.
        var bridgeOut = Classify(Other, [new("0xusdt", 10, Me, Bridge)]);
        Assert.Equal((OperationType.BridgeOut, "LI.FI"), (bridgeOut.Type, bridgeOut.Protocol));
    }

    [Fact]
    public void Failed_forced_error_and_empty_transactions_are_hidden()
    {
        var failed = Classify(Other, [new("native", 1, Me, Other), new("native", 0.01m, Me, "", LegKind.Fee)], failed: true);
        Assert.True(failed is { Type: OperationType.ContractCall, Hidden: true });
        Assert.True(Classify(Other, [], forced: OperationType.Error).Hidden);
        // One native coin goes out to the wrapper and one wrapped token comes back, which the
        // context maps to native. The wrap is a hidden contract call.
        Assert.True(Classify(Other, [new("native", 1, Me, Weth), new(Weth, 1, Weth, Me)]) is { Type: OperationType.ContractCall, Hidden: true });
    }

    [Theory]
    [InlineData("undelegate", OperationType.Unstake)]
    [InlineData("claimRewards", OperationType.Withdraw)]
    [InlineData(null, OperationType.Stake)]
    public void Calls_to_a_staking_contract_are_typed_by_method(string? method, OperationType expected) =>
        Assert.Equal(expected, Classify(Hub, [new("native", 1, Me, Hub)], method: method).Type);
}
