/*
 * Starts a built DLL with dotnet as a child process and collects every line of its standard output
 * and error into one thread-safe queue. WaitForLine polls that queue every 50 ms for up to 30
 * seconds and returns the first matching line, including lines printed before the call. On timeout
 * it throws with all output so far. FreePort asks the OS for an unused loopback port, and Dispose
 * kills the process tree if it is still running.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TS3Wingman.Tests;

/// <summary>
/// Runs a stand-in from stubs/ (built beside the tests) as its own process and keeps what it
/// prints, which is where the stand-ins report to a person.
/// </summary>
public sealed class StubProcess : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _lines = new();

    public StubProcess(string dll, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string WaitForLine(Func<string, bool> match)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            var line = _lines.FirstOrDefault(match);
            if (line != null) return line;
            Thread.Sleep(50);
        }
        throw new TimeoutException("The stand-in did not print the line; it printed:\n" + string.Join("\n", _lines));
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Binding to port 0 lets the OS choose one, and stopping the listener releases the port
        // for the caller.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
