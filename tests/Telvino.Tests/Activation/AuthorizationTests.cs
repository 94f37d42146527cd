using System.Reflection;
using Telvino.Tests.ApiStub;
using Telvino.Update.Activation;
using Telvino.Update.Activation.Utility.Encryption;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Xunit;

namespace Telvino.Tests.Activation;

/// <summary>
/// VerifyActivation against the API stand-in, which never finds a user: nothing gets past the check.
/// </summary>
[Collection(ApiCollection.Name)]
public class AuthorizationTests : IDisposable
{
    /// <summary>
    /// Both paths are private statics read by field name; if a name changes, GetField returns null
    /// and the class's static initialisation fails before any test runs.
    /// </summary>
    private static readonly string ActivationFile = (string)typeof(Authorization)
        .GetField("_activationFilePath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    private static readonly string LogFile = (string)typeof(Logger)
        .GetField("_logFilePath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Each test instance gets a fresh copy of the sample data and a started server on
    /// localhost:5858, which the collection keeps to one test at a time.
    /// </summary>
    private readonly ApiStandIn _api = new();
    private readonly Authorization _authorization = Authorization.GetInstance();

    public AuthorizationTests()
    {
        // The reference lists are static: each test starts with none fetched and no activation file.
        foreach (string list in new[] { "Regions", "Channels", "Countries", "Roles" })
            typeof(Authorization).GetProperty(list)!.SetValue(null, null);
        File.Delete(ActivationFile);
    }

    public void Dispose()
    {
        _api.Dispose();
        File.Delete(ActivationFile);
    }

    /// <summary>
    /// Setup must come before VerifyActivation, because it supplies the application whose login id
    /// is looked up.
    /// </summary>
    private Task<(bool IsActive, bool IsFileVerificationComplete)> Verify(string loginUserId, bool cleanStart = false)
    {
        _authorization.AuthorizationSetUp(new Autodesk.Revit.StandIn.Host(loginUserId).Application);
        return _authorization.VerifyActivation(cleanStart);
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file be read while the logger may still hold it open for
    /// writing.
    /// </summary>
    private static string LogSince(long start)
    {
        using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(start, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public async Task WithoutRevitLoginItIsNotActivatedAndFinalWithoutAskingForTheUser()
    {
        // An empty login gives (false, true): not active, and the answer is final without a
        // GetUser request.
        Assert.Equal((false, true), await Verify(""));

        Assert.False(Authorization.IsActivated);
        Assert.DoesNotContain(_api.Requests, r => r.StartsWith("GET /api/GetUser"));
    }

    [Fact]
    public async Task LoginTheServerDoesNotKnowIsNotActivatedAndFinal()
    {
        Assert.Equal((false, true), await Verify("UNKNOWNUSER1"));

        Assert.Equal(1, _api.Count("GET /api/GetUser/UNKNOWNUSER1"));
        Assert.False(Authorization.IsActivated);
        Assert.False(File.Exists(ActivationFile));
    }

    [Fact]
    public async Task ReferenceListsAreFetchedOnceAndKept()
    {
        // Two calls against one server, so a second fetch of any list would show up as a count of
        // 2.
        await Verify("");
        await Verify("");

        foreach (string route in new[] { "GetRegions", "GetChannels", "GetCountries", "GetRoles" })
            Assert.Equal(1, _api.Count("GET /api/" + route));
        Assert.Equal("NORTH AMERICA", (string)Authorization.Regions.First().name);
        Assert.Contains(Authorization.Countries, c => (bool)c.isAvailable && (string)c.name == "United Kingdom");
        Assert.NotEmpty(Authorization.Channels);
        Assert.NotEmpty(Authorization.Roles);
    }

    [Fact]
    public async Task WithTheServerDownTheAnswerIsNotFinalAndTheFailureIsLogged()
    {
        // Stop disposes the listener, so every request in this call fails, while the data folder
        // stays for the restart at the end of the test.
        _api.Stop();
        long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        // Because the server cannot be reached, the answer is not final, unlike the (false, true)
        // of an unknown user.
        Assert.Equal((false, false), await Verify("UNKNOWNUSER2"));

        Assert.Contains("It was not possible to request the user details.", LogSince(logStart));
        // Lists that could not be fetched stay empty and are fetched on the next call.
        Assert.Null(Authorization.Regions);
        _api.Start();
        Assert.Equal((false, true), await Verify("UNKNOWNUSER2"));
        Assert.NotNull(Authorization.Regions);
    }

    [Fact]
    public async Task UnreadableActivationFileFallsBackToTheOnlineLookupAndIsKept()
    {
        // A file crafted without the configured key cannot be read, so it activates nobody.
        string crafted = StringCipher.Encrypt("UNKNOWNUSER3", "guessed key");
        // The file is encrypted with a key other than the configured one, so reading it fails and
        // the lookup goes online.
        File.WriteAllText(ActivationFile, crafted);
        long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        Assert.Equal((false, true), await Verify("UNKNOWNUSER3"));

        Assert.Contains($"It was not possible to read the license file at {ActivationFile}", LogSince(logStart));
        Assert.Equal(1, _api.Count("GET /api/GetUser/UNKNOWNUSER3"));
        Assert.Equal(crafted, File.ReadAllText(ActivationFile));
    }

    [Fact]
    public async Task CleanStartRemovesTheActivationFileAndRunsTheUpdateCheck()
    {
        File.WriteAllText(ActivationFile, "left from an earlier session");

        Assert.Equal((false, true), await Verify("", cleanStart: true));

        // Polls up to 50 times at 100 ms, about 5 s, because the update check is not awaited by
        // VerifyActivation.
        Assert.False(File.Exists(ActivationFile));
        // The check runs in the background; the update file is not newer, so no window is opened.
        for (int i = 0; i < 50 && _api.Count("GET /api/update.xml") == 0; i++)
            await Task.Delay(100);
        Assert.Equal(1, _api.Count("GET /api/update.xml"));
    }
}
