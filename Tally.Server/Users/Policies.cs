/*
 * Holds the administrator authorization policy name as a shared constant.
 */
namespace Tally.Server.Users;

public static class Policies
{
	public const string Administrator = "Administrator";
}
