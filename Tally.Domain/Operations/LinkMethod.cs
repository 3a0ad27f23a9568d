/*
 * Three named ways a link can be made: Api, Heuristic, Manual.
 */
namespace Tally.Domain.Operations;

public enum LinkMethod
{
    Api,
    Heuristic,
    Manual,
}
