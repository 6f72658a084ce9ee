/*
 * Runs the example program in its own process as a second player, passing it a fresh temp
 * directory and any given environment variables. Both stdout and stderr lines are gathered into
 * one list under a lock, since their handlers run on other threads. Type writes input lines, Said
 * and WaitFor search the output, and Dispose sends "quit", killing the process if it has not
 * exited after three seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>A second player: the start (example) in its own process, driven through its input lines.</summary>
sealed class OtherPlayer : IDisposable
{
    readonly Process _p;
    readonly List<string> _out = new List<string>();

    public OtherPlayer(params (string name, string value)[] env)
    {
        // The example DLL must sit beside the test assembly.
        string exe = Path.Combine(Path.GetDirectoryName(typeof(OtherPlayer).Assembly.Location), "CloverPitCoop.Example.dll");
        var info = new ProcessStartInfo("dotnet", $"\"{exe}\" \"{Directory.CreateTempSubdirectory("coop-other").FullName}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in env) info.Environment[name] = value;
        _p = Process.Start(info);
        _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.Add(e.Data); };
        _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.Add(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    public void Type(params string[] lines) { foreach (var l in lines) _p.StandardInput.WriteLine(l); }

    public bool Said(string part) { lock (_out) return _out.Exists(l => l.Contains(part)); }

    public bool WaitFor(string part, float seconds = 15f)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds) { if (Said(part)) return true; Thread.Sleep(20); }
        return false;
    }

    public override string ToString() { lock (_out) return string.Join("\n", _out); }

    public void Dispose()
    {
        // Errors are swallowed here, for example a write to stdin after the process has already
        // exited.
        try { _p.StandardInput.WriteLine("quit"); if (!_p.WaitForExit(3000)) _p.Kill(); } catch { }
        _p.Dispose();
    }
}
