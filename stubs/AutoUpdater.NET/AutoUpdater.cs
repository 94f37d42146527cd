// Stand-in for the AutoUpdater.NET library (Autoupdater.NET.Official, not served by the package
// registry): only the members this code calls. Start reads the update XML at the given URL,
// compares its version with InstalledVersion (a version the user chose to skip counts as no
// update) and hands the result to CheckForUpdateEvent.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
	public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

	public static class AutoUpdater
	{
		/// <summary>
		/// Folder for downloaded installers; the handler of CheckForUpdateEvent does the download.
		/// </summary>
		public static string DownloadPath { get; set; }

		/// <summary>
		/// When not set, the version of the assembly given to Start.
		/// </summary>
		public static Version InstalledVersion { get; set; }

		public static IPersistenceProvider PersistenceProvider { get; set; } = new FilePersistenceProvider(
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoUpdater.NET", "SkippedVersion.txt"));

		public static event CheckForUpdateEventHandler CheckForUpdateEvent;

		/// <summary>
		/// Checks in the background and returns at once. A failed check is reported through the
		/// event's Error.
		/// </summary>
		public static void Start(string appCast, Assembly myAssembly = null)
		{
			Version installedVersion = InstalledVersion ?? (myAssembly ?? Assembly.GetEntryAssembly())?.GetName().Version;
			Task.Run(async () =>
			{
				var args = new UpdateInfoEventArgs { InstalledVersion = installedVersion };
				try
				{
					using (var httpClient = new HttpClient())
					{
						XElement item = XDocument.Parse(await httpClient.GetStringAsync(appCast)).Root;
						args.CurrentVersion = item.Element("version").Value.Trim();
						args.DownloadURL = item.Element("url")?.Value.Trim();
					}
					var currentVersion = new Version(args.CurrentVersion);
					args.IsUpdateAvailable = currentVersion > installedVersion &&
						currentVersion != PersistenceProvider?.GetSkippedVersion();
				}
				catch (Exception ex)
				{
					args.Error = ex;
				}
				CheckForUpdateEvent?.Invoke(args);
			});
		}
	}

	public class UpdateInfoEventArgs : EventArgs
	{
		public Exception Error { get; set; }
		public bool IsUpdateAvailable { get; set; }
		public string CurrentVersion { get; set; }
		public Version InstalledVersion { get; set; }
		public string DownloadURL { get; set; }
	}

	public interface IPersistenceProvider
	{
		Version GetSkippedVersion();
		void SetSkippedVersion(Version version);
	}

	/// <summary>
	/// Keeps the skipped version in a text file, so it holds across runs.
	/// </summary>
	public class FilePersistenceProvider : IPersistenceProvider
	{
		private readonly string _filePath;

		public FilePersistenceProvider(string filePath)
		{
			_filePath = filePath;
		}

		public Version GetSkippedVersion()
		{
			return File.Exists(_filePath) && Version.TryParse(File.ReadAllText(_filePath).Trim(), out var version) ? version : null;
		}

		public void SetSkippedVersion(Version version)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
			File.WriteAllText(_filePath, version?.ToString() ?? "");
		}
	}
}
