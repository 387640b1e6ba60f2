/*
 * Reads one station setting as a string, by key.
 */
namespace TellaDor.Configuration
{
	public interface IConfiguration
	{
		string GetValue(string key);
	}
}
