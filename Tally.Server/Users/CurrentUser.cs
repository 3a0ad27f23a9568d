/*
 * Exposes the current caller's subject identifier, read from the identity service.
 */
using Cloud.Dralenex.Shared.Web.Services;

namespace Tally.Server.Users;

public class CurrentUser(ProviderIdentityService _identity)
{
    public string Subject => _identity.CurrentIdentifier;
}
