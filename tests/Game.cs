// Drives the host example as a player would: one host, and so one loaded plug-in, for the whole run,
// started from no config file; each test starts from an empty world and the default settings.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Game
{
    private static Host _host;
    private static string _defaults;
    private static int _edits;

    protected static string ConfigPath => Path.GetFullPath(Path.Combine("BepInEx", "config", "zenmeria.ballisticlock.cfg"));

    protected Game()
    {
        if (_host == null)
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Capture(() => _host = new Host());
            _defaults = File.ReadAllText(ConfigPath);
        }
        Run("clear");
        if (File.ReadAllText(ConfigPath) != _defaults)
        {
            Write(_defaults);
            Run("press Z", "release Z");
        }
    }

    // the commands' output, log lines and on-screen messages
    protected static string Run(params string[] lines) => Capture(() => Array.ForEach(lines, _host.Execute));

    // edits the config file as a player would; the plug-in reads it at the next ToggleKey press
    protected static void Set(string key, string value) =>
        Write(Regex.Replace(File.ReadAllText(ConfigPath), $"(?m)^{key} = .*$", $"{key} = {value}"));

    protected static string State() => Run("state");

    private static void Write(string text)
    {
        File.WriteAllText(ConfigPath, text);
        File.SetLastWriteTimeUtc(ConfigPath, DateTime.UtcNow.AddSeconds(++_edits));
    }

    private static string Capture(Action act)
    {
        TextWriter before = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            act();
        }
        finally
        {
            Console.SetOut(before);
        }
        return output.ToString();
    }
}
