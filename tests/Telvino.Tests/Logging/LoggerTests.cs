/*
 * Checks that Logger appends timestamped lines for messages and exceptions, and writes nothing for
 * cancellations. Appended returns only the text one action adds, by reading the log from its
 * length before the action.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Telvino.Update.MessageAndLoggingServices.Logging;
using Xunit;

namespace Telvino.Tests.Logging;

public class LoggerTests
{
    // The log sits one folder above the temp folder; read the path the Logger computed.
    private static readonly string LogPath = (string)typeof(Logger)
        .GetField("_logFilePath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private static string Appended(Action write)
    {
        // A missing log counts as length 0, so a first write is read whole.
        long start = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        write();
        if (!File.Exists(LogPath)) return "";
        // FileShare.ReadWrite lets this reader open the file even if the Logger still holds it
        // open for writing.
        using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(start, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void LogMessageAndLogExceptionAppendTimestampedLines()
    {
        // A fresh id per test keeps the matches from hitting lines that other runs wrote to the
        // same log.
        string id = Guid.NewGuid().ToString("N");

        string message = Appended(() => Logger.LogMessage($"Saved {id}."));
        Assert.Matches(new Regex($@"^\[[^\]]+\] Saved {id}\.$", RegexOptions.Multiline), message);

        string exception = Appended(() =>
        {
            try { throw new InvalidOperationException($"Failed {id}"); }
            catch (Exception ex) { ex.LogException(); }
        });
        // Expects the message, then the throwing method's declaring type and name, then its line
        // and column.
        Assert.Matches(new Regex($@"^\[[^\]]+\] Failed {id} {Regex.Escape(typeof(LoggerTests).FullName!)}\S*:\S+\(\) at line\(\d+\), column\(\d+\)\.$",
                                 RegexOptions.Multiline), exception);
    }

    [Fact]
    public void CancellationExceptionsAreNotLogged()
    {
        string id = Guid.NewGuid().ToString("N");

        string text = Appended(() =>
        {
            new OperationCanceledException($"System {id}").LogException();
            // Neither the system cancellation type nor Revit's own may reach the log.
            new Autodesk.Revit.Exceptions.OperationCanceledException($"Revit {id}").LogException();
        });

        Assert.DoesNotContain(id, text);
    }
}
