/*
 * Reads the shared parameter group, names, GUIDs, placeholder value and file contents from
 * Resource on each access.
 */
using System;

namespace Telvino.Update.SharedResources
{
	public struct SharedParameters
	{
		public static string Group => Resource.GetVariable("SharedParametersGroup");

		public static string PartNumberParam => Resource.GetVariable("SharedParametersPartNumberName");

		public static string TradeSizeParam => Resource.GetVariable("SharedParametersTradeSizeName");

		/// <summary>
		/// Guid parsing throws if the stored value is null or not in a GUID format, so a bad entry
		/// fails on every read.
		/// </summary>
		public static Guid PartNumberGuid => new Guid(Resource.GetVariable("SharedParametersPartNumberGuid"));

		public static Guid TradeSizeGuid => new Guid(Resource.GetVariable("SharedParametersTradeSizeGuid"));

		public static string UndefinedValue => Resource.GetVariable("SharedParametersUndefinedValue");

		public static string SharedParameterFile => Resource.GetVariable("SharedParametersFileName");

		public static byte[] SharedParameterData => Resource.GetFile("SharedParameterFile");
	}
}
