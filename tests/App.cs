using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Every test uses port 9121 through PhoneHost, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The built Dolores.exe, copied with its manifest into a temporary folder and run under Mono with
/// DOLORES_CLOCK_FILE in that folder, against the stand-in PhoneHost.
/// </summary>
public sealed class App : IDisposable
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "dolores-" + Guid.NewGuid().ToString("N"));
    public PhoneHost Host;
    private readonly Process process;

    public string SavePath { get { return Path.Combine(Dir, "dolores-save.json"); } }

    /// <summary>
    /// save is written as dolores-save.json first: a string as it is, any other object as JSON
    /// with Updated set to now unless given. The host starts first unless host is false, and its
    /// app is opened unless open is false.
    /// </summary>
    public App(object save = null, bool layout = true, bool host = true, bool open = true, params string[] args)
    {
        Directory.CreateDirectory(Dir);
        foreach (string name in new[] { "Dolores.exe", "manifest.json" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(Dir, name));
        if (save != null)
        {
            string text = save as string;
            if (text == null)
            {
                var fields = Json.Deserialize<Dictionary<string, object>>(Json.Serialize(save));
                if (!fields.ContainsKey("Updated")) fields["Updated"] = DateTime.UtcNow.Ticks;
                text = Json.Serialize(fields);
            }
            File.WriteAllText(SavePath, text);
        }
        if (host) StartHost(layout);
        if (open && Host != null) Host.Open();
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Dolores.exe") + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            WorkingDirectory = Dir,
        };
        start.EnvironmentVariables["DOLORES_CLOCK_FILE"] = Path.Combine(Dir, "clock.txt");
        process = Process.Start(start);
    }

    public void StartHost(bool layout = true)
    {
        Host = new PhoneHost(layout);
        Host.Start();
    }

    /// <summary>
    /// Writes the clock file's one line, "session seconds".
    /// </summary>
    public void Clock(string line) { File.WriteAllText(Path.Combine(Dir, "clock.txt"), line); }

    /// <summary>
    /// Requests of one type the host has received so far.
    /// </summary>
    public List<Dictionary<string, object>> Sent(string type)
    {
        lock (Host.Received) return Host.Received.Where(request => (string)request["type"] == type).ToList();
    }

    public static string[] Texts(Dictionary<string, object> view)
    {
        return ((IEnumerable)view["texts"]).Cast<string>().ToArray();
    }

    /// <summary>
    /// Waits for the latest screen to be on page and to match, and returns its fourteen fields.
    /// </summary>
    public string[] Screen(int page, Func<string[], bool> match = null)
    {
        string[] texts = null;
        Wait(() =>
        {
            var view = Sent("set_view").LastOrDefault();
            texts = view == null ? null : Texts(view);
            return view != null && (int)view["page"] == page && (match == null || match(texts));
        }, () => texts == null ? "no screen" : string.Join(" | ", texts));
        return texts;
    }

    /// <summary>
    /// Waits for the latest unread count sent in set_int slot 0 to be unread.
    /// </summary>
    public void Unread(int unread)
    {
        Wait(() =>
        {
            var sent = Sent("set_int");
            return sent.Any() && (int)sent.Last()["value"] == unread;
        }, () => "unread count never became " + unread);
    }

    /// <summary>
    /// Taps action on the page last shown and waits for the screen that follows.
    /// </summary>
    public string[] Tap(int action, int page, Func<string[], bool> match = null)
    {
        Host.Tap(action);
        return Screen(page, match);
    }

    public int Exit()
    {
        Assert.True(process.WaitForExit(20000), "Dolores did not exit");
        return process.ExitCode;
    }

    public static void Wait(Func<bool> done, Func<string> failure)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException(failure());
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        if (Host != null) Host.Stop();
        Directory.Delete(Dir, true);
    }
}
