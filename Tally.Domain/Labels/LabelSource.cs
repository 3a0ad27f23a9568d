/*
 * Two named origins a label can record: Seed or Manual.
 */
namespace Tally.Domain.Labels;

public enum LabelSource
{
    Seed,
    Manual,
}
