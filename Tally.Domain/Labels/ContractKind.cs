/*
 * Six contract categories, with Other for anything outside the five named ones.
 */
namespace Tally.Domain.Labels;

public enum ContractKind
{
    Dex,
    Aggregator,
    Bridge,
    Staking,
    Token,
    Other,
}
