using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace TraceTrainerNet8.Tests;

/// <summary>
/// The app started once inside the test process, as MainApplication starts it, over a temporary
/// PHONE folder: its services are the program's own.
/// </summary>
static class InProcessPhone
{
    static readonly Lazy<(string Folder, IServiceProvider Services)> _app = new(() =>
    {
        var folder = HostRun.NewPhone(("devices.json", TrackerFiles.Two(on: true)));
        Environment.SetEnvironmentVariable("PHONE_DIR", folder);
        var app = new MainApplication();
        app.OnCreate();
        return (folder, app.Services);
    });

    public static T Get<T>() => _app.Value.Services.GetRequiredService<T>();
}

/// <summary>
/// The app started as the host starts it, in its own process over its own PHONE folder; page calls
/// go in as lines and the CSReceiver lines come back.
/// </summary>
sealed class HostRun : IDisposable
{
    readonly Process _process;
    readonly List<string> _lines = new();
    readonly HashSet<int> _taken = new();

    public HostRun(string phone)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["PHONE_DIR"] = phone;
        _process = Process.Start(start);
        _process.OutputDataReceived += (sender, e) =>
        {
            lock (_lines)
            {
                if (e.Data != null)
                {
                    _lines.Add(e.Data);
                }
                Monitor.PulseAll(_lines);
            }
        };
        _process.BeginOutputReadLine();
    }

    public static string NewPhone(params (string Name, string Text)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("tt-phone-").FullName;
        foreach (var (name, text) in files)
        {
            File.WriteAllText(Path.Combine(folder, name), text);
        }
        return folder;
    }

    /// <summary>
    /// Plays the lines and ends with ExitApp, so the run stops as soon as they are done.
    /// </summary>
    public static List<string> Run(string phone, params string[] lines)
    {
        using var run = new HostRun(phone);
        return run.Send([.. lines, "ExitApp []"]).End();
    }

    public HostRun Send(params string[] lines)
    {
        foreach (var line in lines)
        {
            _process.StandardInput.WriteLine(line);
        }
        _process.StandardInput.Flush();
        return this;
    }

    /// <summary>
    /// The next output line, not yet taken, that starts with the text.
    /// </summary>
    public string WaitFor(string start, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (true)
            {
                for (int i = 0; i < _lines.Count; i++)
                {
                    if (!_taken.Contains(i) && _lines[i].StartsWith(start))
                    {
                        _taken.Add(i);
                        return _lines[i];
                    }
                }
                var left = until - DateTime.UtcNow;
                Assert.True(left > TimeSpan.Zero, $"no line {start} in:\n{string.Join("\n", _lines)}");
                Monitor.Wait(_lines, left);
            }
        }
    }

    /// <summary>
    /// Ends the input and waits for the host to stop; all it printed.
    /// </summary>
    public List<string> End()
    {
        _process.StandardInput.Close();
        Assert.True(_process.WaitForExit(60000), "the host did not stop");
        _process.WaitForExit();
        lock (_lines)
        {
            return _lines.ToList();
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
        }
        _process.Dispose();
    }

    /// <summary>
    /// The arguments of one CSReceiver line.
    /// </summary>
    public static JsonElement[] Args(string line)
    {
        var inner = line[(line.IndexOf('(') + 1)..line.LastIndexOf(')')];
        return JsonSerializer.Deserialize<JsonElement[]>($"[{inner}]");
    }

    /// <summary>
    /// The message code of an OnMessageReceive line.
    /// </summary>
    public static int Code(string line) => Args(line)[0].GetProperty("MessageCode").GetInt32();
}
