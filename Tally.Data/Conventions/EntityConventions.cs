/*
 * Runs as a model-finalizing convention, after all entity configurations. It renames every table
 * and column to lower snake case, adds a unique PublicId index to each root type derived from
 * Entity, and adds a json_valid check constraint for each property carrying the Tally:Json
 * annotation. Constraint names are built from the renamed table and column, so the renaming must
 * happen first.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Tally.Domain;

namespace Tally.Data.Conventions;

// Final conventions pass: every table and column lands in lower_snake_case, every Entity
// root gets a unique PublicId index, and JSON-flagged columns get a SQLite json_valid
// check constraint.
public class EntityConventions : IModelFinalizingConvention
{
    /// <summary>
    /// Key shared with IsJson: the annotation written there is read here.
    /// </summary>
    internal const string JsonAnnotation = "Tally:Json";

    /// <summary>
    /// Changes made through convention builders don't override names or indexes that were
    /// configured explicitly.
    /// </summary>
    public void ProcessModelFinalizing(
        IConventionModelBuilder modelBuilder,
        IConventionContext<IConventionModelBuilder> context)
    {
        foreach (IConventionEntityType entityType in modelBuilder.Metadata.GetEntityTypes())
        {
            // Roots only; derived types share the hierarchy's table.
            if (entityType.BaseType is null && entityType.GetTableName() is not null)
            {
                // For example RawTransaction becomes raw_transaction. Types with no table name are
                // skipped.
                entityType.Builder.ToTable(ToSnakeCase(entityType.ClrType.Name));
            }

            // Declared only: inherited properties are renamed while the base type is processed.
            foreach (IConventionProperty property in entityType.GetDeclaredProperties())
            {
                property.Builder.HasColumnName(ToSnakeCase(property.Name));
            }

            if (typeof(Entity).IsAssignableFrom(entityType.ClrType) && entityType.BaseType is null)
            {
                IConventionProperty? publicId = entityType.FindProperty(nameof(Entity.PublicId));

                if (publicId is not null)
                {
                    // HasIndex can return null when the index can't be added at this configuration
                    // level, hence the null-conditional call.
                    entityType.Builder
                        .HasIndex(new[] { publicId })
                        ?.IsUnique(true);
                }
            }

            string? table = entityType.GetTableName();

            if (table is null)
            {
                // Types without a table still get column names and the index, but no check
                // constraint.
                continue;
            }

            // Check constraints refer to the final snake_case table and column names.
            foreach (IConventionProperty property in entityType.GetDeclaredProperties())
            {
                if (Equals(property.FindAnnotation(JsonAnnotation)?.Value, true))
                {
                    // For example Payload on RawRecord gives the column payload, so the constraint
                    // is CK_raw_record_payload_json.
                    string column = property.GetColumnName()!;

                    // json_valid is SQLite's JSON function, returning 1 only for well-formed JSON
                    // text.
                    entityType.AddCheckConstraint($"CK_{table}_{column}_json", $"json_valid(\"{column}\")");
                }
            }
        }
    }

    /// <summary>
    /// Adds an underscore before an uppercase letter that follows a lowercase one, or that ends an
    /// acronym and starts a new word. HTTPStatus becomes http_status, PriceId becomes price_id. A
    /// digit is neither case, so Asset2Id becomes asset2id, and an empty name returns an empty
    /// string.
    /// </summary>
    internal static string ToSnakeCase(string name)
    {
        StringBuilder builder = new(name.Length + 8);

        for (int i = 0; i < name.Length; i++)
        {
            char current = name[i];

            if (char.IsUpper(current))
            {
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(current));
            }
            else
            {
                builder.Append(current);
            }
        }

        return builder.ToString();
    }
}
