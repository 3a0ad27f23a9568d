/*
 * Two named link states: Active, or Rejected when a link is refused.
 */
namespace Tally.Domain.Operations;

public enum LinkStatus
{
    Active,
    Rejected,
}
