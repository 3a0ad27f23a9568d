/*
 * Immutable value record for one chain entry: hash, block, time, kind, fingerprint, payload.
 */
using Tally.Domain.Raw;

namespace Tally.Chains;

public sealed record ChainRecord(string Hash, long BlockNumber, DateTime Time, RawRecordKind Kind, string Fingerprint, string Payload);
