// Stand-in for the optional EpicMMOSystem mod: level, exp and attribute points kept as strings in a dictionary.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;

namespace EpicMMOSystem
{
    public enum Parameter { Strength, Agility, Intellect, Body, Vigour, Special }

    public class EpicMMOSystem
    {
        public static ConfigEntry<float> addHp = new ConfigFile(Path.Combine(Paths.ConfigPath, "EpicMMOSystem.cfg"), false)
            .Bind("LevelSystem", "AddHp", 2f, "Health added per Vigour point");
    }

    public class LevelSystem
    {
        public const string KeyPrefix = "EpicMMOSystem_LevelSystem_";
        public static LevelSystem Instance { get; } = new LevelSystem();
        public Dictionary<string, string> store = new Dictionary<string, string>();

        int Get(string name) => store.TryGetValue(KeyPrefix + name, out var s) && int.TryParse(s, out var v) ? v : 0;
        void Set(string name, int value) => store[KeyPrefix + name] = value.ToString();

        public int Level => Math.Max(1, Get("Level"));
        public int Exp => Get("Exp");
        public int NeedExp(int level) => level * 100;

        public int getParameter(Parameter parameter) => Get(parameter.ToString());
        public void setParameter(Parameter parameter, int value) => Set(parameter.ToString(), value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddExp(int exp, bool notify = true)
        {
            int level = Level, total = Exp + exp;
            while (total >= NeedExp(level)) total -= NeedExp(level++);
            Set("Level", level);
            Set("Exp", total);
        }
    }
}
