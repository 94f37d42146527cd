/*
 * Hands out the stateless Icons and RibbonData lookups and builds a per-region family storage
 * folder under roaming application data.
 */
using System;

namespace Telvino.Update.SharedResources
{
	public struct ResourcesManager
	{
		public static string version => "\\2026";

		public static Icons Icons => default(Icons);


		public static RibbonData RibbonData => default(RibbonData);


		public static string FamilyStorageFolderPath(string region)
		{
			return $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\Telvino\\FamilyStorage\\{region}\\{version}";
		}
	}
}
