/*
 * Defines the role claim type and the value marking administrators.
 */
namespace Tally.Server.Users;

public static class Roles
{
	public const string ClaimType = "application/role";
	public const string Administrator = "administrator";
}
