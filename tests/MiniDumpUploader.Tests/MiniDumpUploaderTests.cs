/*
 * Each test runs the built uploader as a separate `dotnet` process and reads its exit code, its
 * output, the queue file and the server's store folder. StartServer launches the upload server on
 * a free loopback port and returns the `-au` option that points the uploader at it. xUnit makes a
 * new instance for each test, so each test gets its own work folder and at most one server, which
 * Dispose kills.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Runs the built MiniDumpUploader as a user does, against the auth-and-upload stand-in of stubs/DumpUploadServer.
public class MiniDumpUploaderTests : IDisposable
{
    /// <summary>
    /// The store folder and queue file both live under this folder, so tests never share them.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("md").FullName;
    Process server;

    string Store => Path.Combine(work, "store");
    string Queue => Path.Combine(work, "mdqueue.ini");

    // Starts the stand-in with the uploader's own salts and the given HMAC key; returns the -au option.
    string StartServer(string hmacKey)
    {
        // Port 0 makes the OS pick a free port; the listener is stopped so the server can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "DumpUploadServer.dll"), port.ToString(), Store, hmacKey, "YOUR_SALT_A", "YOUR_SALT_B" })
            start.ArgumentList.Add(a);
        server = Process.Start(start);
        // Reading one line blocks until the server prints, so it is listening before the uploader
        // runs.
        server.StandardOutput.ReadLine();
        return "-au=http://127.0.0.1:" + port + "/auth";
    }

    static (int code, string output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MiniDumpUploader.dll"));
        foreach (string a in args) start.ArgumentList.Add(a);
        using Process p = Process.Start(start);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    string NewDump()
    {
        string dump = Path.Combine(work, "crash.dmp");
        File.WriteAllBytes(dump, new byte[] { 1, 2, 3, 0, 255 });
        return dump;
    }

    public void Dispose()
    {
        // Null when the test started no server.
        server?.Kill();
        server?.Dispose();
    }

    [Fact]
    public void UploadsTheNewDumpAndLogsTheUpload()
    {
        string dump = NewDump();
        var (code, _) = Run("-md=" + dump, "-q=" + Queue, StartServer("YOUR_HMAC_KEY"));

        Assert.Equal(0, code);
        Assert.Equal(new byte[] { 1, 2, 3, 0, 255 }, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Store))));
        Assert.False(File.Exists(dump));
        string[] lines = File.ReadAllLines(Queue);
        // The [D] entry keeps one line and nothing follows [F]: the upload was logged and the dump
        // left the queue.
        Assert.Equal(new[] { "[D]", "[F]" }, new[] { lines[0], lines[2] });
        Assert.Equal(3, lines.Length);
    }

    [Fact]
    public void NoArgumentOrNewQueueFileStartsAnEmptyQueue()
    {
        var (code, output) = Run();
        Assert.Equal(0, code);
        // With no arguments the queue path falls back to mdqueue.ini in a GameMakerStudio2 folder
        // under CommonApplicationData.
        Assert.Contains("Updated default queue path: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GameMakerStudio2", "mdqueue.ini"), output);

        (code, output) = Run("-q=" + Queue);
        Assert.Equal(0, code);
        Assert.Contains("Minidump queue file does not exist: " + Queue, output);
        Assert.Equal(new[] { "[D]", "[F]" }, File.ReadAllLines(Queue));
    }

    [Fact]
    public void RateLimitReachedLeavesTheDumpQueued()
    {
        string dump = NewDump();
        // One upload logged a minute ago under [D] and the dump waiting under [F]; with `-ma=1`
        // that single logged upload already reaches the limit.
        string queued = "[D]\n" + DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss.fff") + "\n[F]\n" + dump + "\n";
        File.WriteAllText(Queue, queued.Replace("\n", Environment.NewLine));

        var (code, output) = Run("-q=" + Queue, "-ma=1", StartServer("YOUR_HMAC_KEY"));

        // A process exit code of -1 is read back as 255 where exit codes are kept to eight bits.
        Assert.Equal(255, code); // Main returns -1
        Assert.Contains("Reached max upload attempts of 1", output);
        Assert.Empty(Directory.GetFiles(Store));
        // The file must match byte for byte, so the expected text uses the same line endings the
        // test wrote.
        Assert.Equal(queued.Replace("\n", Environment.NewLine), File.ReadAllText(Queue));
    }

    [Fact]
    public void RefusedOrUnreachableAuthFailsTheUploadAndKeepsTheDump()
    {
        string dump = NewDump();
        // The server holds a different HMAC key than the success test, and the auth step is
        // refused.
        var (code, output) = Run("-md=" + dump, "-q=" + Queue, "-mu=1", StartServer("ANOTHER_KEY"));

        Assert.Equal(1, code);
        Assert.Contains("Failed to get minidump upload request URL.", output);
        Assert.True(File.Exists(dump));
        Assert.Empty(Directory.GetFiles(Store));
        // The dump stays listed under [F] and no upload is added under [D].
        Assert.Equal(new[] { "[D]", "[F]", dump }, File.ReadAllLines(Queue));

        // An unreachable auth endpoint fails the upload the same way.
        (code, output) = Run("-q=" + Queue, "-mu=1", "-au=http://127.0.0.1:1/auth");
        Assert.Equal(1, code);
        Assert.Contains("Failed to get minidump upload request URL.", output);
        Assert.Equal(new[] { "[D]", "[F]", dump }, File.ReadAllLines(Queue));
    }
}
