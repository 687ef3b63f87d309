using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in starts once per run, as the host loads it once; tests then open saves.</summary>
static class Started
{
    public static readonly List<LogEventArgs> Log = new List<LogEventArgs>();
    /// <summary>What was logged from Awake to the end of the game's preload.</summary>
    public static LogEventArgs[] AtStart;

    class Capture : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e); }
    }

    public static void Once()
    {
        if (Host.Plugin != null) return;
        Logger.Listeners.Clear();
        Logger.Listeners.Add(new Capture());
        Host.LoadGameTables();
        var dir = Path.Combine(Path.GetTempPath(), "energyhub-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "com.energyhub.dsp.cfg"), "[传输]\nNoItemRate = 1.5\n");
        Host.LoadPlugin(dir);
        Host.EndPreload();
        lock (Log) AtStart = Log.ToArray();
    }
}
