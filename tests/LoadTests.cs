/*
 * Checks plugin start-up in two ways. In the shared in-process world, it checks that both config
 * files, the load log line, every listed console command and every Harmony patch class are in
 * place. In a separate run driven by console input, it checks that a race switched off in the cfg
 * file is refused at the next load. The second test rewrites that cfg file and puts the original
 * text back in its finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Load_writes_both_config_files_and_applies_every_patch()
    {
        World.Ensure();
        string main = File.ReadAllText(World.ConfigFile());
        foreach (string section in new[] { "[Geral]", "[Altar]", "[Raca - Orcs]", "[Raca - Elfos da Luz]", "[Raca - Vanir]" })
            Assert.Contains(section, main);
        Assert.Contains("TravarConfiguracoes", main);
        Assert.True(File.Exists(World.ConfigFile("valheim.races.Translation.cfg")));
        Assert.Contains("Valheim Races 2.9.1 carregado!", File.ReadAllText(Path.Combine(World.Root, "BepInEx", "LogOutput.log")));
        // Terminal keys are looked up lower-cased, so mixed-case command names only match after
        // lowering.
        foreach (string command in new[] { "orc", "racareset", "valheim_reset_offline", "reloadracas", "listdolls", "R3T8Y1U6I4O9" })
            Assert.True(Terminal.commands.ContainsKey(command.ToLowerInvariant()), command);

        Type[] patchClasses = typeof(ValheimRacesPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToArray();
        Assert.True(patchClasses.Length >= 40);
        // A class counts as applied only if it declares a prefix or a postfix on some patched
        // method. Transpilers and finalizers are not counted.
        var patched = Harmony.GetAllPatchedMethods().SelectMany(m =>
        {
            Patches info = Harmony.GetPatchInfo(m);
            return info.Prefixes.Concat(info.Postfixes).Select(p => p.PatchMethod.DeclaringType);
        }).ToHashSet();
        Assert.Empty(patchClasses.Where(t => !patched.Contains(t)).Select(t => t.Name));
    }

    [Fact]
    public void A_value_edited_in_the_cfg_is_read_at_the_next_load()
    {
        string output = ExampleProcess.Run("devcommands\norc me\n");
        Assert.Contains("Bjorn agora é Orcs.", output);
        string path = Path.Combine(ExampleProcess.Dir, "BepInEx", "config", "ValheimRaces", "valheim.races.cfg");
        string text = File.ReadAllText(path);
        int section = text.IndexOf("[Raca - Orcs]");
        // The search starts at the section header, so the Orcs flag is edited rather than the
        // first Usar line in the file.
        int usar = text.IndexOf("Usar = true", section);
        File.WriteAllText(path, text.Substring(0, usar) + "Usar = false" + text.Substring(usar + "Usar = true".Length));
        try { Assert.Contains("A raça Orcs está desativada.", ExampleProcess.Run("devcommands\norc me\n")); }
        finally { File.WriteAllText(path, text); }
    }
}
