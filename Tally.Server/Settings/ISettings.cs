/*
 * Declares keyed, typed access to settings and the kinds of setting value.
 */
namespace Tally.Server.Settings;

public interface ISettings
{
	T Get<T>(string key);

	bool IsSet(string key);
}

public enum SettingType
{
	String,
	StringList,
	Integer,
	Number,
	Duration
}
