using System.IO;
using System.Text.RegularExpressions;
using GateOfOrethority;
using Xunit;

[Collection("World")]
public class JobTests
{
    /// <summary>
    /// This is the text TeleportWorld.Teleport prints, so finding it in the output means the portal
    /// let the player through.
    /// </summary>
    private const string Passes = "goes through the portal";
    private const string ElderLine = "The roots hold tight and the Elder denies your passage";

    /// <summary>
    /// xUnit makes a new instance for each test, so this reset runs before every test.
    /// </summary>
    public JobTests() => World.Reset();

    [Fact]
    public void J1_LoadPatchesSixMethodsAndWritesEveryEntryKeepingEditedValues()
    {
        foreach (string method in new[] { "Character.OnDeath", "TeleportWorld.Teleport", "Terminal.InitTerminal", "ZNet.Awake", "ZNet.RPC_PeerInfo", "ZNet.Shutdown" })
            Assert.Contains("Harmony reports patched: " + method, World.StartLog);
        Assert.Contains("Gate of Ore-thority v1.0.6 loaded.", World.StartLog);

        string file = File.ReadAllText(World.ConfigPath);
        Assert.Contains("[General]", file);
        Assert.Contains("## Master on/off switch for the mod.", file);
        Assert.Contains("ServerAuthoritative = true", file);
        // Each blocked item gets its own [$item_...] section, so 22 sections and 22 message
        // descriptions mean one message entry per item.
        Assert.Equal(22, Regex.Matches(file, @"^\[\$item_", RegexOptions.Multiline).Count);
        Assert.Equal(22, Regex.Matches(file, "^## Shown when this item blocks the portal", RegexOptions.Multiline).Count);
        // Carriage returns are stripped because WriteAllLines ends lines with the platform's
        // newline. The default is true but the value is false, which shows that Save wrote back
        // the value read from the file rather than the default.
        Assert.Contains("[$item_tin]\n\n## Whether this item is blocked at all. Set false to remove the rule without deleting it.\n# Setting type: Boolean\n# Default value: true\nEnabled = false", file.Replace("\r", ""));

        // The edited values are in force: tin's rule is off and bronze's key is blank.
        Assert.Contains(Passes, World.Run("give $item_tin", "give $item_bronze", "teleport"));
    }

    [Fact]
    public void J2_CarriedOreNeedsBothTheWorldKeyAndThePersonalKey()
    {
        World.Run("give $item_copperore");
        Assert.Contains("[Center] " + ElderLine, World.Run("teleport"));

        // This is the personal key alone: the world key is still unset, so the portal stays shut.
        World.Run("gateoforethority_addkey defeated_gdking");
        Assert.DoesNotContain(Passes, World.Run("teleport"));

        // This is the reverse case: the world key is set, but the character has no personal key.
        World.Reset();
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        Assert.DoesNotContain(Passes, World.Run("give $item_copperore", "teleport"));

        Assert.Contains(Passes, World.Run("gateoforethority_addkey defeated_gdking", "teleport"));
    }

    [Fact]
    public void J2_MessageIsTheItemsOwnElseTheBossLineElseTheGenericOneAndSeveralItemsShareOne()
    {
        Assert.Contains("[Center] Leeches will feed upon the fish that gave this treasure", World.Run("give $item_ironore", "teleport"));

        World.Reset();
        Assert.Contains("[Center] An old ward blocks this metal from the portal - a great foe must fall first.", World.Run("give $item_silver", "teleport"));

        // Copper ore joins the silver from the line above, and with two blocked items the shared
        // line replaces each item's own message.
        World.Run("give $item_copperore");
        Assert.Contains("[Center] The portal rejects your burden - several old wards still hold your items fast.", World.Run("teleport"));
    }

    [Fact]
    public void J2_GeneralEnabledFalseLetsEverythingThrough()
    {
        // The switch is restored in finally so it is back on even when the assertion throws.
        Plugin.ModEnabled.Value = false;
        try
        {
            Assert.Contains(Passes, World.Run("give $item_copperore", "teleport"));
        }
        finally
        {
            Plugin.ModEnabled.Value = true;
        }
    }

    [Fact]
    public void J3_BossDeathSetsTheWorldKeyAndThePersonalKeyNearby()
    {
        // The host's kill command builds a boss named gd_king(Clone) 10 m along x and calls the
        // patched Character.OnDeath.
        World.Run("kill gd_king 10");

        Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_gdking"));
        Assert.True(World.HasPersonalKey("defeated_gdking"));
    }

    [Fact]
    public void J3_NoPersonalKeyPast50MetresAndNothingForAnUnknownBossOrWhenDisabled()
    {
        // At 50.5 m the boss is just past the 50 m reach, so only the world key is set. Troll is a
        // boss with no key, so its death adds nothing.
        World.Run("kill Bonemass 50.5", "kill Troll 10");
        Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_bonemass"));
        Assert.False(World.HasPersonalKey("defeated_bonemass"));
        Assert.Empty(Player.m_localPlayer.m_customData);

        Plugin.ModEnabled.Value = false;
        try
        {
            World.Run("kill Dragon 10");
        }
        finally
        {
            Plugin.ModEnabled.Value = true;
        }

        Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_dragon"));
        Assert.Empty(Player.m_localPlayer.m_customData);
    }

    [Fact]
    public void J4_CommandsListGrantAndRemovePersonalKeys()
    {
        Assert.Contains("No personal boss keys", World.Run("gateoforethority_keys"));
        Assert.Contains("Usage: gateoforethority_addkey <key>", World.Run("gateoforethority_addkey"));
        Assert.Contains("Granted personal key: defeated_queen", World.Run("gateoforethority_addkey defeated_queen"));
        Assert.Contains("1 personal key(s) on this character:\n  defeated_queen = true", World.Run("gateoforethority_keys").Replace("\r", ""));

        // The line ends in a space and then a Tab, so the typed prefix is empty and every option
        // is listed; only defeated_queen appears, so removekey offers the character's own keys.
        Assert.Equal("defeated_queen", World.Run("gateoforethority_removekey \t").Trim());
        // With no space before the Tab, the last word "defeated_g" is the prefix, and exactly two
        // of addkey's options start with it.
        Assert.Equal(new[] { "defeated_gdking", "defeated_goblinking" }, World.Run("gateoforethority_addkey defeated_g\t").Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries));

        Assert.Contains("Removed personal key: defeated_queen", World.Run("gateoforethority_removekey defeated_queen"));
        // The first removal already deleted the key, so the second one reports it as not set.
        Assert.Contains("Key not set: defeated_queen", World.Run("gateoforethority_removekey defeated_queen"));
        Assert.Contains("Usage: gateoforethority_removekey <key>", World.Run("gateoforethority_removekey"));
        Assert.False(World.HasPersonalKey("defeated_queen"));
    }
}
