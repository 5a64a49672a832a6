/*
 * Tests the crash reporter end to end: the built BugReport program is started as a crashed product
 * would start it, with key=value arguments and its outbox redirected into a temporary folder, and
 * each report folder it leaves there is read back. The in-process CrashHelper and
 * WSCaptureException client is also driven directly and must write the same kind of report. xUnit
 * builds a new instance for each test, so each test gets its own folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Syromex.CrashReport;
using Xunit;

// One class: the tests share the named mutex "CrashReport" and the native client.
public class CrashReportTests : IDisposable
{
    /// <summary>
    /// Created once per test instance, so reports from one test never show up in another.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("bugreport").FullName;
    private string Outbox => Path.Combine(dir, "reports");

    /// <summary>
    /// The delete is recursive, so it also removes the outbox and any report folders inside it.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    private string Write(string name, string content)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    // Starts the built BugReport as a crashed product does, with the outbox in the temporary folder.
    private void Run(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BugReport")) { WorkingDirectory = dir };
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        // The child process reads BUGREPORT_OUTBOX to find the outbox, which keeps reports out of
        // any real location.
        start.Environment["BUGREPORT_OUTBOX"] = Outbox;
        using Process process = Process.Start(start);
        process.WaitForExit();
        // Exit code 0 is required even when nothing is sent, so the refusal tests check the
        // outbox, not the exit code.
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// The outbox may never be created when nothing is sent, so a missing folder counts as no
    /// reports.
    /// </summary>
    private string[] Reports() => Directory.Exists(Outbox) ? Directory.GetDirectories(Outbox) : Array.Empty<string>();

    [Fact]
    public void CommandLineFilesOneReportWithBothFiles()
    {
        string dump = Write("crash.dmp", "dump-bytes");
        string log = Write("app.log", "log line");
        Run("PID=42", "Version=2.1.0", "DumpFile=" + dump, "LogFile=" + log);

        string report = Assert.Single(Reports());
        string[] lines = File.ReadAllLines(Path.Combine(report, "report.txt"));
        Assert.Contains("pid=42", lines);
        Assert.Contains("version=2.1.0", lines);
        Assert.Contains("log=" + log, lines);
        Assert.Contains("crash=" + dump, lines);
        // The time= value is parsed as Unix seconds; for example, 5 seconds before now gives a
        // difference of 5, which is inside the 0 to 60 range.
        long time = long.Parse(Array.Find(lines, line => line.StartsWith("time=")).Substring(5));
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - time, 0, 60);
        Assert.Equal("dump-bytes", File.ReadAllText(Path.Combine(report, "crash.dmp")));
        Assert.Equal("log line", File.ReadAllText(Path.Combine(report, "app.log")));
    }

    /// <summary>
    /// The first case has no DumpFile or LogFile, and the second has no PID; neither may produce a
    /// report.
    /// </summary>
    [Theory]
    [InlineData("PID=42", "Version=2.1.0")]
    [InlineData("Version=2.1.0", "DumpFile=crash.dmp", "LogFile=app.log")]
    public void TooFewArgumentsOrNoPidSendsNothing(params string[] args)
    {
        Write("crash.dmp", "dump-bytes");
        Write("app.log", "log line");
        Run(args);
        Assert.Empty(Reports());
    }

    [Fact]
    public void SecondCopySendsNothingWhileMutexIsHeld()
    {
        string dump = Write("crash.dmp", "dump-bytes");
        // Creating the mutex as initially owned makes the child see another copy already running.
        using var mutex = new Mutex(true, "CrashReport");
        Run("PID=42", "Version=2.1.0", "DumpFile=" + dump);
        // It is released before disposal because this thread owns it.
        mutex.ReleaseMutex();
        Assert.Empty(Reports());
    }

    [Fact]
    public void CaptureHandsAllFilesToTheClient()
    {
        string first = Write("first.log", "one");
        string second = Write("second.log", "two");
        string dump = Write("crash.dmp", "dump-bytes");
        // With these arguments, called before Init, the direct capture call must fail.
        Assert.False(CrashHelper.CaptureExceptionData(42, "2.1.0", first, "", "", "", "", 1));

        string cwd = Directory.GetCurrentDirectory();
        // The client runs with the temporary folder as its working directory, like Run; the
        // finally block restores the old directory for later tests.
        Directory.SetCurrentDirectory(dir);
        try
        {
            Assert.True(CrashHelper.Init());
            var capture = new WSCaptureException();
            capture.AddFile(first, ExceptionFileType.ExceptionLog);
            capture.AddFile(second, ExceptionFileType.ExceptionLog);
            capture.AddFile(dump, ExceptionFileType.ExceptionCrash);
            // The error type "crash" passed here must come back as the errortype=crash line.
            Assert.True(capture.Upload(42, "2.1.0", "crash", 1796956211));
            CrashHelper.UnInit();
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }

        string report = Assert.Single(Reports());
        string[] lines = File.ReadAllLines(Path.Combine(report, "report.txt"));
        Assert.Contains("log=" + first, lines);
        Assert.Contains("log=" + second, lines);
        Assert.Contains("crash=" + dump, lines);
        Assert.Contains("errortype=crash", lines);
    }

    [Fact]
    public void UploadRefusesBadPidEmptyVersionOrNoFiles()
    {
        var empty = new WSCaptureException();
        // An empty log path plus a resource-only file do not count as files to send, so this
        // upload is refused.
        empty.AddFile("", ExceptionFileType.ExceptionLog);
        empty.AddFile("resource.bin", ExceptionFileType.ExceptionResource);
        Assert.False(empty.Upload(42, "2.1.0", "", 1));

        var capture = new WSCaptureException();
        capture.AddFile("app.log", ExceptionFileType.ExceptionLog);
        // A PID of 0 and an empty version are each refused, even with a log attached.
        Assert.False(capture.Upload(0, "2.1.0", "", 1));
        Assert.False(capture.Upload(42, "", "", 1));
    }
}
