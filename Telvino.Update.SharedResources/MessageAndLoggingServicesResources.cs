/*
 * Reads the log file name and the insights connection string from Resource by key on each access.
 */
namespace Telvino.Update.SharedResources
{
	public struct MessageAndLoggingServicesResources
	{
		public static string LogFileName => Resource.GetVariable("LogFileName");

		public static string InsightsConnectionString => Resource.GetVariable("InsightsConnectionString");
	}
}
