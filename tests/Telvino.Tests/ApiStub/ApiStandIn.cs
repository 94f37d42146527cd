using System.Collections.Concurrent;
using TelvinoApi;
using Xunit;

namespace Telvino.Tests.ApiStub;

/// <summary>
/// Tests that start the web API stand-in on localhost:5858 join this collection, so only one runs
/// at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class ApiCollection
{
    public const string Name = "TelvinoApi";
}

/// <summary>
/// The API stand-in in-process, on a fresh copy of its sample data, keeping "METHOD path" of every
/// request it answered.
/// </summary>
public sealed class ApiStandIn : IDisposable
{
    private ApiServer _server;
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "TelvinoApi-" + Guid.NewGuid().ToString("N"));
    public ConcurrentQueue<string> Requests { get; } = new();

    public ApiStandIn()
    {
        string sample = Path.Combine(AppContext.BaseDirectory, "TelvinoApiData");
        foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(DataFolder, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        Start();
    }

    public void Start()
    {
        _server = new ApiServer(DataFolder) { Log = line => Requests.Enqueue(line.Split(" -> ")[0].Split('?')[0]) };
        _server.Start();
    }

    public void Stop() => _server.Dispose();

    public int Count(string request) => Requests.Count(r => r == request);

    public void Dispose()
    {
        Stop();
        Directory.Delete(DataFolder, true);
    }
}
