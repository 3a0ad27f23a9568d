// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): who is calling.
using Microsoft.AspNetCore.Http;

namespace Cloud.Dralenex.Shared.Web.Services;

/// <summary>The identifier the sign-in provider gives the current caller.</summary>
public abstract class ProviderIdentityService
{
    public abstract string CurrentIdentifier { get; }
}

/// <summary>Reads the <c>sub</c> claim of the signed-in caller of the current request.</summary>
public class OidcIdentityService(IHttpContextAccessor accessor) : ProviderIdentityService
{
    public override string CurrentIdentifier =>
        accessor.HttpContext?.User.FindFirst("sub")?.Value
        ?? throw new InvalidOperationException("No signed-in caller.");
}
