// Stand-in for the maker's web API (AzureAPIBaseURL, not to be had): starts ApiServer on a data
// folder and serves until Enter or Ctrl+C.
//   dotnet run --project stubs/TelvinoApi [-- dataFolder [prefix]]
// Without arguments it serves the copy of the sample data folder beside the program.
using System;
using System.IO;
using System.Threading;

namespace TelvinoApi
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string dataFolder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "TelvinoApiData");
			string prefix = args.Length > 1 ? args[1] : ApiServer.DefaultPrefix;

			using var server = new ApiServer(dataFolder, prefix) { Log = Console.WriteLine };
			server.Start();
			Console.WriteLine($"Telvino API stand-in on {prefix}api serving {Path.GetFullPath(dataFolder)}");

			var stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			// Without a console (started in the background) it serves until killed.
			new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
			stop.Wait();
			return 0;
		}
	}
}
