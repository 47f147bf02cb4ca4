/*
 * Checks the config file the loader writes when it loads the plug-in, and its reload after edits.
 * One test reads the file's sections and entries. The other edits the file on disk and uses
 * Game.WaitFor to pump frames until the reload reaches the skill, and puts the file back at the
 * end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests;

public class PluginTests
{
    [Fact]
    public void Load_WritesTheNineSyncedSettingsInTheirGroups_AndAddsTheSkill()
    {
        string[] lines = File.ReadAllLines(Game.ConfigFile);
        // Three groups in order; nine "key = value" lines and nine notes marked as synced mean
        // that every setting is synced.
        Assert.Equal(["[1- ServerSync]", "[2- General]", "[3- Skill Exp]"], lines.Where(line => line.StartsWith('[')));
        Assert.Equal(9, lines.Count(line => line.Contains(" = ")));
        Assert.Equal(9, lines.Count(line => line.StartsWith("## ") && line.EndsWith(" [Synced with Server]")));
        Assert.NotNull(Game.NewPlayer().GetSkills().GetSkillDef(Skill.fromName("Agility")));
    }

    [Fact]
    public void EditedConfigFile_IsReadBackIntoTheSkill_AndAMalformedValueChangesNothing()
    {
        string original = File.ReadAllText(Game.ConfigFile);
        Skill agility = Game.Field<Skill>("_agility");
        TextWriter console = Console.Out;
        StringWriter log = new();
        try
        {
            // Both values change in one write, and the wait ends only when the skill shows both.
            File.WriteAllText(Game.ConfigFile, original.Replace("Exp Gain Factor = 1", "Exp Gain Factor = 2").Replace("Exp Loss Amount = 0", "Exp Loss Amount = 30"));
            Assert.True(Game.WaitFor(() => agility.SkillGainFactor == 2f && agility.SkillLoss == 30));

            // Console output is captured so the loader's error can be awaited; it is synchronized
            // because the watcher may write from another thread.
            Console.SetOut(TextWriter.Synchronized(log));
            File.WriteAllText(Game.ConfigFile, original.Replace("RunSpeed Factor = 1.5", "RunSpeed Factor = fast").Replace("Exp Gain Factor = 1", "Exp Gain Factor = 3"));
            Assert.True(Game.WaitFor(() => log.ToString().Contains("Please check your config entries for spelling and format!")));
            Assert.Contains("There was an issue loading your seltetor.Agility.cfg", log.ToString());
            // The gain stays 2 and not 3, so a malformed entry makes the whole write be ignored,
            // not just that entry.
            Assert.Equal(2f, agility.SkillGainFactor);
            Assert.Equal(1.5f, Agility.Plugin._runSpeedFactor.Value);
        }
        finally
        {
            Console.SetOut(console);
            // Puts the file back and waits until the skill has the defaults again.
            File.WriteAllText(Game.ConfigFile, original);
            Assert.True(Game.WaitFor(() => agility.SkillGainFactor == 1f && agility.SkillLoss == 0));
            Thread.Sleep(300); // lets the watcher's last events for that write pass before the next test
        }
    }
}
