using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>One load of the plug-in through the loader, in a temporary game folder, shared by every test.</summary>
public static class Game
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("agility").FullName;
    public static readonly BaseUnityPlugin Loaded = Load();
    public static readonly string ConfigFile = Path.Combine(Folder, "BepInEx", "config", "seltetor.Agility.cfg");

    static Game() { } // the plug-in is loaded before any member is used

    private static BaseUnityPlugin Load()
    {
        Directory.SetCurrentDirectory(Folder);
        return Chainloader.LoadPlugins(typeof(Agility.Plugin).Assembly).Single();
    }

    /// <summary>A new local player, woken as the game wakes it, with Agility at that level.</summary>
    public static Player NewPlayer(float agility = 0f)
    {
        Player player = new();
        player.Awake();
        Player.m_localPlayer = player;
        AgilitySkill(player).m_level = agility;
        return player;
    }

    public static Skills.Skill AgilitySkill(Player player) => player.GetSkills().GetSkill(Skill.fromName("Agility"));

    /// <summary>The plug-in's own value of that field, public or not.</summary>
    public static T Field<T>(string name) => (T)typeof(Agility.Plugin).GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(null);

    /// <summary>Runs the network's frames until the condition holds, for ten seconds at most.</summary>
    public static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 400 && !condition(); i++)
        {
            ZNet.instance?.Update();
            Thread.Sleep(25);
        }
        return condition();
    }
}
