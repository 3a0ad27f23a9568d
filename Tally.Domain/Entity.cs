namespace Tally.Domain;

/// <summary>
/// Base of every stored row: a database key for joins and a public id for the API, which
/// EntityConventions indexes as unique.
/// </summary>
public abstract class Entity
{
    public long Id { get; set; }

    public Guid PublicId { get; set; } = Guid.NewGuid();
}
