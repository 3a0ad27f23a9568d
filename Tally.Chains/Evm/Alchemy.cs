using System.Net.Http.Json;
using System.Numerics;
using System.Text.Json;

namespace Tally.Chains.Evm;

/// <summary>The URL of an Alchemy JSON-RPC endpoint.</summary>
public sealed record AlchemyEndpoint(string Url);

/// <summary>An asset's metadata as Alchemy knows it.</summary>
public sealed record AlchemyTokenMetadata(string? Contract, string? Symbol, string? Name, int? Decimals);
