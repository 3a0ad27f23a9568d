/// <summary>
/// Holds a security scheme name as a shared constant.
/// </summary>
internal static class ScalarSchemes
{
	public const string Auth0 = "Auth0";
}
