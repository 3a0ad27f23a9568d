using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Tally.Data.Conventions;

public static class JsonColumnExtensions
{
    // The model-level JSON flag picked up by EntityConventions for the json_valid check.
    public static PropertyBuilder<string> IsJson(this PropertyBuilder<string> builder) =>
        builder.HasAnnotation(EntityConventions.JsonAnnotation, true);
}
