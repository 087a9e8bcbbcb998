// The tests' host: the plug-in loaded once as example/ loads it, one world, the local player Bjorn.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// One collection: one test at a time, always in the same order (the plug-in's timers carry their phase from test to test).
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

public static class World
{
    public static string Root;
    public static Player Bjorn;

    public static void Ensure()
    {
        if (Root != null) return;
        Root = Path.Combine(Path.GetTempPath(), "vr-tests-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // The data path points at the temp root before the plug-in loads, so everything it writes
        // lands there.
        Application.persistentDataPath = Root;
        Host.LoadPlugin(Root);
        Host.BuildWorld();
        Bjorn = Host.SpawnPlayer("Bjorn", 12345L, true);
        EngineHost.Frames(5, 0.1f);
    }

    public static string ConfigFile(string name = "valheim.races.cfg") => Path.Combine(Root, "BepInEx", "config", "ValheimRaces", name);

    // Runs a typed console line and returns what the console printed for it.
    public static List<string> Run(string line)
    {
        Ensure();
        // Lines already in the buffer are skipped, so only this command's output is returned.
        int before = Console.instance.m_chatBuffer.Count;
        Console.instance.TryRunCommand(line);
        return Console.instance.m_chatBuffer.Skip(before).ToList();
    }

    // The game's prefabs by name hash, where a test puts a prefab the game would have.
    public static Dictionary<int, GameObject> NamedPrefabs => (Dictionary<int, GameObject>)typeof(ZNetScene).GetField("m_namedPrefabs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ZNetScene.instance);

    /// <summary>
    /// Rounds up to whole 0.1 s frames: 0.25 s runs 3 frames.
    /// </summary>
    public static void Seconds(float seconds) => EngineHost.Frames((int)System.Math.Ceiling(seconds / 0.1f), 0.1f);
}

// The example program run as its own process (the start), fed lines on standard input.
public static class ExampleProcess
{
    public static string Dir => System.AppDomain.CurrentDomain.BaseDirectory;

    public static string Run(string input, string args = "")
    {
        var psi = new System.Diagnostics.ProcessStartInfo("mono", "example.exe " + args)
        { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        using (var p = System.Diagnostics.Process.Start(psi))
        {
            p.StandardInput.Write(input);
            // Closing standard input gives the program end of input, so it stops reading and
            // exits.
            p.StandardInput.Close();
            // Output is read to the end before waiting for exit, so the child never blocks writing
            // into a full output pipe while this side waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
