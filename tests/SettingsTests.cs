// J2: the settings file, read back, migrated and changed live.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Hivekeeper;
using Hivekeeper.Modules;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Selects the private static fields, such as Settings' entries.
    /// </summary>
    const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// The config file sits under BepInEx/config and is named after the plugin's GUID.
    /// </summary>
    static string ConfigPath(string gameFolder) => Path.Combine(gameFolder, "BepInEx", "config", HivekeeperPlugin.GUID + ".cfg");

    static void WriteConfig(string gameFolder, params string[] lines)
    {
        // The folder is created first, since File.WriteAllLines fails when the directory does not
        // exist.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(gameFolder)));
        File.WriteAllLines(ConfigPath(gameFolder), lines);
    }

    // A setting's value in an isolated game.
    static object Value(Type plugin, string field)
    {
        // Settings is looked up in the isolated plugin's assembly, so the value comes from that
        // load. The entry's Value is read by reflection.
        object entry = plugin.Assembly.GetType("Hivekeeper.Modules.Settings").GetField(field, Static).GetValue(null);
        return entry.GetType().GetProperty("Value").GetValue(entry);
    }

    [Fact]
    public void NewFileHoldsEveryEntryWithRangeAndDescription()
    {
        Host.Load();
        string text = File.ReadAllText(ConfigPath(Host.gameFolder)).Replace("\r", "");
        // Exactly these nine section headers, in this order.
        Assert.Equal(new[] { "0 - Config", "1 - Visuals", "2 - Stinger (primary)", "3 - Honey Lash (secondary)", "4 - Hive (utility)",
            "5 - Bees", "6 - Royal Jelly (special)", "7 - Smoker (utility during the hive lockout)", "8 - Performance" },
            Regex.Matches(text, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
        var entries = typeof(Settings).GetFields(Static).Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        foreach (ConfigEntryBase entry in entries)
        {
            // The text is split into sections at each new header; TrimStart covers the first
            // section, which still has its bracket. Blocks are separated by blank lines, and each
            // block must start with the first line of its entry's description and hold its range
            // when one is set.
            string section = text.Split("\n[").Single(s => s.TrimStart('[').StartsWith(entry.Definition.Section + "]"));
            string block = section.Split("\n\n").Single(b => b.Contains("\n" + entry.Definition.Key + " = "));
            Assert.StartsWith("## " + entry.Description.Description.Split('\n')[0], block);
            if (entry.Description.AcceptableValues != null) Assert.Contains(entry.Description.AcceptableValues.ToDescriptionString(), block);
        }
        // Every entry plus the version, and the old revive key is gone.
        Assert.Equal(entries.Count + 1, Regex.Matches(text, @"^[^#\[\n].* = ", RegexOptions.Multiline).Count);
        Assert.Contains("\nConfig version = 5\n", text);
        Assert.DoesNotContain("Sacrifice revives per stage", text);
    }

    [Fact]
    public void StoredValuesAreReadBackAndClamped()
    {
        string folder = Host.NewGameFolder();
        // Values outside their ranges are clamped on load: hive height 20 becomes 12, stinger
        // damage 5 becomes 10, and a crowd size of 500 becomes 100. Honey field 7 lies within its
        // range and is kept.
        WriteConfig(folder, "[0 - Config]", "Config version = 5", "[1 - Visuals]", "Hive height = 20", "Use custom models = false",
            "[2 - Stinger (primary)]", "Damage percent = 5", "[8 - Performance]", "Minion Frost Relic crowd size = 500", "Honey field crowd size = 7");
        Type plugin = Host.LoadIsolated(folder).plugin;
        Assert.Equal(12f, Value(plugin, "hiveHeight"));
        Assert.Equal(false, Value(plugin, "useCustomModels"));
        Assert.Equal(10f, Value(plugin, "stingerDamagePercent"));
        Assert.Equal(100, Value(plugin, "minionStormCrowd"));
        Assert.Equal(7, Value(plugin, "honeyFieldCrowd"));
    }

    // Each version runs only the steps above it; 5 runs none.
    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    [InlineData(5)]
    public void OldVersionIsMigrated(int version)
    {
        // Version 1 runs all four migration steps, version 3 only the steps for 4 and 5, and
        // version 5 none. Bees at level 1 is untouched in every case.
        string folder = Host.NewGameFolder();
        WriteConfig(folder, "[0 - Config]", "Config version = " + version,
            "[2 - Stinger (primary)]", "Damage percent = 120.004",
            "[3 - Honey Lash (secondary)]", "Ride duration = 60",
            "[4 - Hive (utility)]", "Sacrifice revives per stage = 0",
            "[5 - Bees]", "Bee cap = 6", "Bees at level 1 = 5",
            "Items bees never copy = extralife,ExtraLifeVoid , LunarSun,NovaOnLowHealth, RandomDamageZone, ShockDamageAura, MinorConstructOnKill,");
        Type plugin = Host.LoadIsolated(folder).plugin;
        // Below version 2 the ride duration becomes 20. Below version 3 the old revive key's 0 is
        // carried into revivesPerPlayer and the old key leaves the file; otherwise the old key
        // stays and the value is 2.
        Assert.Equal(version < 2 ? 20f : 60f, Value(plugin, "rideDuration"));
        Assert.Equal(version < 3 ? 0 : 2, Value(plugin, "revivesPerPlayer"));
        // Below version 4, three item names are appended to the exclusion list. Below version 5,
        // stinger damage becomes 140 and the bee cap 10.
        Assert.Equal(version < 4, ((string)Value(plugin, "beeExcludedItems")).EndsWith("Infusion, AttackSpeedPerNearbyAllyOrEnemy, MoveSpeedOnKill"));
        Assert.Equal(version < 5 ? 140f : 120.004f, Value(plugin, "stingerDamagePercent"));
        Assert.Equal(version < 5 ? 10 : 6, Value(plugin, "maxBeesCap"));
        Assert.Equal(5, Value(plugin, "baseMaxBees"));
        // Migration leaves the minion stats stamp at 0.
        Assert.Equal(0, plugin.Assembly.GetType("Hivekeeper.Modules.Settings").GetField("minionStatsStamp", Static).GetValue(null));
        string text = File.ReadAllText(ConfigPath(folder));
        Assert.Contains("Config version = 5", text);
        Assert.Equal(version >= 3, text.Contains("Sacrifice revives per stage"));
    }

    [Fact]
    public void LiveChangesRaiseTheStampAndSwitchPerf()
    {
        // A whip range change leaves the stamp alone, while bee health and hive-stays-on-death
        // each raise it by one. The perf summary setting switches Perf.on both ways.
        Host.Load();
        float range = Settings.whipRange.Value, health = Settings.beeHealthPercent.Value;
        bool stays = Settings.hiveStaysOnDeath.Value, perf = Settings.perfSummary.Value;
        int stamp = Settings.minionStatsStamp;
        try
        {
            Settings.whipRange.Value = range + 1f;
            Assert.Equal(stamp, Settings.minionStatsStamp);
            Settings.beeHealthPercent.Value = health + 10f;
            Settings.hiveStaysOnDeath.Value = !stays;
            Assert.Equal(stamp + 2, Settings.minionStatsStamp);
            Settings.perfSummary.Value = false;
            Assert.False(Perf.on);
            Settings.perfSummary.Value = true;
            Assert.True(Perf.on);
        }
        finally
        {
            Settings.whipRange.Value = range;
            Settings.beeHealthPercent.Value = health;
            Settings.hiveStaysOnDeath.Value = stays;
            Settings.perfSummary.Value = perf;
        }
    }
}
