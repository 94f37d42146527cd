/*
 * Gathers function keys, service URLs, credentials and folder paths under roaming application data
 * for the UI layer; most values come from Resource on every access.
 */
using System;

namespace Telvino.Update.SharedResources
{
	public struct UIResources
	{
		public static string GetCouplingsFunctionKey => Resource.GetVariable("GetCouplingsFunctionKey");
		public static string SendUserThumbnailFunctionKey => Resource.GetVariable("SendUserThumbnailFunctionKey");

		public static string AddFeedbackFunctionKey => Resource.GetVariable("AddFeedbackFunctionKey");

		public static string AddExceptionFunctionKey => Resource.GetVariable("AddExceptionFunctionKey");

		public static string AddUserFunctionKey => Resource.GetVariable("AddUserFunctionKey");

		public static string SendMailFunctionKey => Resource.GetVariable("SendMailFunctionKey");

		public static string UpdateUserFunctionKey => Resource.GetVariable("UpdateUserFunctionKey");

		public static string AzureAPIBaseURL => Resource.GetVariable("AzureAPIBaseURL");

		/// <summary>
		/// Inserts the region before each .json in the config path: with base Family and region EU
		/// the file becomes Family-v2026EU.json. Any .json inside the base name is also replaced.
		/// </summary>
		public static string RegionFamilyStorageConfigPath(string region) => FamilyStorageConfigPath.Replace(".json", region + ".json");

        public static string TelvinoPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Telvino"; } }

		public static string CouplingStoragePath { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Telvino\\CouplingStorage"; } }

        public static string FamilyStorageConfigPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Telvino\\" + Resource.GetVariable("FamilyLibraryConfigBase") + "-v2026.json"; } }

        /// <summary>
        /// The year folder is fixed here and has no region, unlike
        /// ResourcesManager.FamilyStorageFolderPath.
        /// </summary>
        public static string FamilyStoragePath { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Telvino\\FamilyStorage\\2026"; } }
		
		public static string HangerConfiguratorBaseUrl
		{
			get {
				// Chooses the staging host unless Resource reports a production environment.
				if (!Resource.IsProductionEnvironment()) return "https://v1-staging.hanger-configurator.example/";
				else return "https://v2-5-prod.hanger-configurator.example/";
				}
		}

		/// <summary>
		/// These four credential values are fetched on each read and never stored in this struct.
		/// </summary>
		public static string SFClientId => Resource.GetVariable("SFClientId");

		public static string SFClientSecret => Resource.GetVariable("SFClientSecret");

		public static string SFEndpointUrl => Resource.GetVariable("SFEndpointUrl");

		public static string SFRefreshToken => Resource.GetVariable("SFRefreshToken");

        public static string UnknownValue => Resource.GetVariable("UnknownValue");
	}
}
