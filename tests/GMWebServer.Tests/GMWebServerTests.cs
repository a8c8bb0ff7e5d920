/*
 * Starts the built web server as a separate process on a free port, serving a root folder inside a
 * temporary directory, and sends raw HTTP requests over TCP. Start writes one file inside the root
 * and one beside it, launches the server, and reads its output until the startup line reports the
 * port. Request binds the client to a chosen local address so the CIDR filter can be exercised.
 * Dispose kills the server process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Runs the built GMWebServer as a user does (on a free port: --port=0) and talks to it over raw sockets.
public class GMWebServerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder. The server's root is a subfolder of it, so
    /// secret.txt lies just outside the root.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("web").FullName;
    Process server;
    int port;

    void Start(params string[] args)
    {
        Directory.CreateDirectory(Path.Combine(work, "root"));
        File.WriteAllText(Path.Combine(work, "root", "hello.txt"), "hello");
        File.WriteAllText(Path.Combine(work, "secret.txt"), "secret");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GMWebServer.dll"));
        start.ArgumentList.Add("--root=" + Path.Combine(work, "root"));
        start.ArgumentList.Add("--port=0");
        foreach (string a in args) start.ArgumentList.Add(a);
        server = Process.Start(start);
        string line;
        // Blocks until the startup line appears. The port is its last word, so --port=0 still
        // yields the real port.
        while (!(line = server.StandardOutput.ReadLine()).StartsWith("GMWebServer started successfully on port ")) { }
        port = int.Parse(line.Substring(line.LastIndexOf(' ') + 1));
    }

    // Sends one request line from the given local address; a closed or reset connection gives "".
    string Request(string request, string from = "127.0.0.1")
    {
        using var client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
        client.Connect(IPAddress.Loopback, port);
        NetworkStream stream = client.GetStream();
        try
        {
            stream.Write(Encoding.ASCII.GetBytes(request + " HTTP/1.1\r\nHost: localhost\r\n\r\n"));
            // Reading to the end waits for the server to close the connection.
            return new StreamReader(stream).ReadToEnd();
        }
        catch (IOException)
        {
            return "";
        }
    }

    public void Dispose()
    {
        server?.Kill();
        server?.Dispose();
    }

    [Fact]
    public void ServesGetAndHeadOfFilesUnderTheRoot()
    {
        Start("-v");
        string get = Request("GET /hello.txt");
        Assert.StartsWith("HTTP/1.1 200 OK", get);
        Assert.EndsWith("\r\n\r\nhello", get);
        string head = Request("HEAD /hello.txt");
        // The test expects HEAD to be answered as HTTP/1.0, with the file's length but no body.
        Assert.StartsWith("HTTP/1.0 200 OK", head);
        Assert.Contains("Content-Length: 5", head);
        Assert.DoesNotContain("hello", head);
    }

    [Fact]
    public void RefusesAPeerOutsideTheCidrListButNotLocalhost()
    {
        Start("--cidr=10.0.0.0/8");
        Assert.Equal("", Request("GET /hello.txt", "127.0.0.2"));
        Assert.EndsWith("hello", Request("GET /hello.txt"));
    }

    [Fact]
    public void RequestOutsideTheWebRootIsNotFound()
    {
        Start();
        // A path that climbs above the root must get 404 rather than the file beside the root.
        string response = Request("GET /../secret.txt");
        Assert.StartsWith("HTTP/1.1 404 Not Found", response);
        Assert.DoesNotContain("200 OK", response);
    }
}
