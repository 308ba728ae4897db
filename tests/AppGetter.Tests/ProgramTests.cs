/*
 * End-to-end tests of a console program: each test fills a map of URL paths to bodies, runs the
 * program as a child process with scripted input lines, then checks its output, exit code and the
 * files it leaves behind. The constructor makes the temp folders and starts a loopback HTTP
 * listener whose background loop answers from that map. Dispose closes the listener, which ends
 * the loop, and deletes the temp tree. Tests fill the map before calling Run, since the loop reads
 * it on each request.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace AppGetter.Tests;

// Each test starts AppGetter.dll in a fresh working directory, against a site on 127.0.0.1 that
// serves only the files the test names, one byte a char (Latin1), so a body may be binary.
public class ProgramTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Working directory of the program, one level below root, so a file written one level too high
    /// lands in root, where a test can look for it.
    /// </summary>
    readonly string dir;
    readonly string address;
    readonly HttpListener site = new();
    readonly Dictionary<string, string> files = new();

    public ProgramTests()
    {
        dir = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        // Port 0 lets the OS choose a free port; the probe is stopped so HttpListener can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        site.Prefixes.Add(address + "/");
        site.Start();
        // Not awaited; the loop runs until Dispose closes the listener.
        _ = Serve();
    }

    async Task Serve()
    {
        // Closing the listener makes the pending GetContextAsync throw one of the caught
        // exceptions, which ends the loop quietly.
        try
        {
            while (true)
            {
                var context = await site.GetContextAsync();
                // Keyed by the absolute path only, so "/appgetter/hello.info" matches whatever
                // host and query are sent.
                bool found = files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(Encoding.Latin1.GetBytes(body!));
                context.Response.Close();
            }
        }
        catch (ObjectDisposedException) { }
        catch (HttpListenerException) { }
    }

    (string Out, int Code) Run(params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AppGetter.dll"));
        using var process = Process.Start(start)!;
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        // Closing input gives the program end of input once the scripted lines run out.
        process.StandardInput.Close();
        // Reading all output before WaitForExit keeps a full output pipe from stalling the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, process.ExitCode);
    }

    /// <summary>
    /// Holds the site address saved on first start.
    /// </summary>
    string AppData => File.ReadAllText(Path.Combine(dir, "app.data"));

    public void Dispose()
    {
        site.Close();
        Directory.Delete(root, true);
    }

    [Fact]
    public void FirstStartAsksForAddressAndLaterStartsGoStraightToWelcome()
    {
        Assert.Contains("AppGetter Weblink", Run(address, "exit").Out);
        Assert.Equal(address, AppData);
        var again = Run("exit").Out;
        Assert.DoesNotContain("AppGetter Weblink", again);
        Assert.Contains("Welcome to the interface", again);
    }

    [Fact]
    public void GetappPrintsMessageAndSavesFile()
    {
        // The info body gives the extension; hello ends with "\n" and tool with "\r\n", and both
        // saved names must be clean.
        files["/appgetter/hello.info"] = ".txt\n";
        files["/appgetter/hello.msg"] = "Hello is installed";
        files["/appgetter/hello.txt"] = "hello app";
        files["/appgetter/tool.info"] = ".bin\r\n";
        files["/appgetter/tool.msg"] = "tool";
        // Bytes 0xff, 0xfe, 0x00 and 0x80, checked below to show the body is saved unchanged.
        files["/appgetter/tool.bin"] = "\u00ff\u00fe\u0000\u0080";
        Assert.Contains("Hello is installed", Run(address, "getapp hello", "getapp tool", "exit").Out);
        Assert.Equal("hello app", File.ReadAllText(Path.Combine(dir, "hello.txt")));
        Assert.Equal(new byte[] { 0xff, 0xfe, 0x00, 0x80 }, File.ReadAllBytes(Path.Combine(dir, "tool.bin")));
    }

    [Fact]
    public void GetappOfMissingAppReportsInfoAddressAndSavesNothing()
    {
        var output = Run(address, "getapp nothing", "exit").Out;
        Assert.Contains("something went wrong. Could not find the file:\n" + address + "/appgetter/nothing.info", output);
        // Only app.data may remain after a failed download.
        Assert.Equal(new[] { Path.Combine(dir, "app.data") }, Directory.GetFiles(dir));
    }

    [Fact]
    public void GetappRefusesFileOutsideWorkingDirectory()
    {
        // The extension carries a path that climbs out of the working directory.
        files["/appgetter/evil.info"] = "/../../x.txt";
        files["/appgetter/evil.msg"] = "evil";
        files["/x.txt"] = "outside";
        Assert.Contains("Could not save the file", Run(address, "getapp evil", "exit").Out);
        Assert.False(File.Exists(Path.Combine(root, "x.txt")));
    }

    [Fact]
    public void HelpListsCommands()
    {
        var output = Run(address, "help", "exit").Out;
        Assert.Contains("getapp *appname*", output);
        Assert.Contains("exit - ", output);
        Assert.Contains("reset - ", output);
    }

    [Fact]
    public void ResetEmptiesAppDataAndNextStartAsksAgain()
    {
        // Exit code 0 with "help" still queued shows reset ends the program.
        Assert.Equal(0, Run(address, "reset", "help").Code);
        Assert.Equal("", AppData);
        Assert.Contains("AppGetter Weblink", Run(address, "exit").Out);
    }

    [Theory]
    [InlineData("exit")]
    [InlineData("quit")]
    public void ExitAndQuitEndWithCodeZero(string command)
    {
        var (output, code) = Run(address, command, "help");
        Assert.Equal(0, code);
        // Help text absent shows the command stopped input before "help" was read.
        Assert.DoesNotContain("getapp *appname*", output);
    }
}
