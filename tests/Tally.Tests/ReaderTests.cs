/*
 * Feeds hand-built provider payloads through the chain readers and checks the legs, flags and
 * fingerprints they yield, plus the ABI, amount and rate-limit helpers. Etherscan rows become
 * fingerprinted records and then facts through EvmRecords, and TON events take the same two steps
 * through TonRecords.
 */
using System.Numerics;
using System.Text.Json;
using Tally.Chains;
using Tally.Chains.Evm;
using Tally.Chains.Ton;
using Tally.Domain.Classification;
using Tally.Domain.Operations;

namespace Tally.Tests;

/// <summary>The chain readers: from what each provider returns to the legs the classifier works from.</summary>
public class ReaderTests
{
    private const string Me = "0x1111111111111111111111111111111111111111";

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Renders each leg as asset, amount, from&gt;to and kind, so whole leg lists compare as
    /// strings; a fee leg has nothing after the arrow.
    /// </summary>
    private static string[] Legs(TransactionFacts facts) =>
        facts.Legs.Select(leg => $"{leg.Asset} {Tally.Server.Controllers.Amounts.Format(leg.Amount)} {leg.From}>{leg.To} {leg.Kind}").ToArray();

    [Fact]
    public void Etherscan_rows_keep_only_the_fee_of_a_failed_transaction_and_number_repeated_rows()
    {
        var normal = $$"""{"blockNumber":"5","timeStamp":"1735689600","hash":"0xAB","from":"{{Me}}","to":"0x2","value":"1000000000000000000","gasUsed":"21000","gasPrice":"1000000000","isError":"1","txreceipt_status":"0","methodId":"0xa9059cbb","functionName":"","input":"0x"}""";
        var token = """{"blockNumber":"5","timeStamp":"1735689600","hash":"0xab","from":"0x2","to":"0x3","contractAddress":"0xt","value":"7","tokenDecimal":"0","logIndex":"1"}""";
        var records = EtherscanRecords.ToRecords(EtherscanList.Normal, [Json(normal)])
            .Concat(EtherscanRecords.ToRecords(EtherscanList.Token, [Json(token), Json(token)])).ToList();
        // Hashes are lower-cased, and token fingerprints carry contract, parties, value and log
        // index. An identical second token row gets #2 appended rather than being dropped.
        Assert.Equal(["n|0xab", "t|0xab|0xt|0x2|0x3|7|1", "t|0xab|0xt|0x2|0x3|7|1#2"], records.Select(record => record.Fingerprint).ToArray());

        // With 18 decimals the fee is 21000 gas at 1000000000 wei, which is 0.000021. Neither
        // transfer leaves a leg because isError is 1, and the method comes from methodId since
        // functionName is empty.
        var facts = EvmRecords.ToFacts("sonic", "0xab", DateTime.UtcNow, records.Select(record => (record.Kind, record.Payload)), 18);
        Assert.True(facts.Failed);
        Assert.Equal("transfer", facts.Method);
        Assert.Equal([$"native 0.000021 {Me}> Fee"], Legs(facts));
    }

    [Fact]
    public void Ton_pool_losses_flow_from_the_account_to_the_pool()
    {
        // Minus 500000000 nine-decimal units is 0.5 lost, so the leg runs from the account to the
        // pool.
        var ton = TonRecords.ToRewardRecord("0:aa", "0:pool", -500_000_000, DateTime.UtcNow);
        Assert.Equal(["native 0.5 0:aa>0:pool Transfer"], Legs(TonRecords.ToFacts("ton", ton.Hash, ton.Time, [(ton.Kind, ton.Payload)])));
    }

    [Fact]
    public void Ton_events_skip_failed_actions_and_scams_but_keep_the_fee()
    {
        var tonEvent = Json("""
            {"event_id":"e1","timestamp":1735689600,"lt":12,"account":{"address":"0:AA"},"extra":-1000000,"actions":[
              {"type":"TonTransfer","status":"failed","TonTransfer":{"sender":{"address":"0:AA"},"recipient":{"address":"0:BB"},"amount":5}}]}
            """);
        var record = TonRecords.ToRecord(tonEvent);
        // The failed action leaves no leg, while extra of -1000000 becomes a 0.001 fee paid by the
        // lower-cased account.
        Assert.Equal(["native 0.001 0:aa> Fee"], Legs(TonRecords.ToFacts("ton", record.Hash, record.Time, [(record.Kind, record.Payload)])));

        var scam = TonRecords.ToRecord(Json("""{"event_id":"e2","lt":13,"account":{"address":"0:AA"},"is_scam":true,"actions":[{"type":"TonTransfer","TonTransfer":{"sender":{"address":"0:CC"},"recipient":{"address":"0:AA"},"amount":5}}]}"""));
        var scamFacts = TonRecords.ToFacts("ton", scam.Hash, scam.Time, [(scam.Kind, scam.Payload)]);
        // is_scam forces Spam and drops every action, including one that pays the account.
        Assert.Equal((OperationType.Spam, 0), (scamFacts.ForcedType, scamFacts.Legs.Count));
    }

    [Fact]
    public void Abi_selectors_words_and_amounts_are_exact()
    {
        Assert.Equal("c5d2460186f7233c927e7db2dcc703c0e500b653ca82273b7bfad8045d85a470", Convert.ToHexString(Keccak256.Hash([])).ToLowerInvariant());
        Assert.Equal("0xa9059cbb", Abi.Selector("transfer(address,uint256)"));
        // The upper-case address is lower-cased and left-padded to a 32-byte word, and 15 becomes
        // 0f padded to 64 hex digits.
        Assert.Equal("0x70a08231" + "000000000000000000000000abcdef0000000000000000000000000000000000" + new string('0', 62) + "0f",
            Abi.Call("balanceOf(address)", "0xABCDEF0000000000000000000000000000000000", 15));
        // A full word ending in ff reads as 255; with the extra argument 3, the one-byte input
        // reads as zero.
        Assert.Equal((new BigInteger(255), BigInteger.Zero), (Abi.DecodeUint("0x" + new string('0', 62) + "ff"), Abi.DecodeUint("0x01", 3)));
        // 5 at 3 decimals scales to 0.005, and a negative raw value yields null.
        Assert.Equal((0.005m, (decimal?)null), ("5".ToAmount(3), "-1".ToAmount(0)));
    }

    [Fact]
    public void Rate_limits_prefer_the_server_hint_then_back_off()
    {
        Assert.Equal(TimeSpan.FromSeconds(4), RateLimit.Delay(1));
        // A five-minute Retry-After is capped at 60 seconds, while attempt 1 without a hint waits
        // 4 seconds.
        Assert.Equal(TimeSpan.FromSeconds(60), RateLimit.Delay(0, new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromMinutes(5))));
    }
}
