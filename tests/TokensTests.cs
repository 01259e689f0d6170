// J4: the texts in English and German, built from the settings.
using System.Globalization;
using Hivekeeper.Modules;
using RoR2;
using Xunit;

public class TokensTests
{
    /// <summary>
    /// Both helpers add the shared prefix to the key and ask for the text in one fixed language, so
    /// each test can compare English and German side by side.
    /// </summary>
    static string En(string token) => Language.GetString(Tokens.prefix + token, "en");
    static string De(string token) => Language.GetString(Tokens.prefix + token, "de");

    [Fact]
    public void ThirtyTokensInEnglishAndGermanAfterPluginStart()
    {
        Host.Load();
        // The keys are kept in one string and split on single spaces, so each key must stay free
        // of spaces.
        string[] tokens = ("BODY_NAME BODY_SUBTITLE BODY_DESCRIPTION BODY_OUTRO_FLAVOR BODY_OUTRO_FAILURE BODY_LORE SKIN_DEFAULT_NAME " +
            "PASSIVE_NAME PASSIVE_DESCRIPTION KEYWORD_MARKED KEYWORD_BEES KEYWORD_SACRIFICE KEYWORD_RIDE PRIMARY_STING_NAME " +
            "PRIMARY_STING_DESCRIPTION SECONDARY_WHIP_NAME SECONDARY_WHIP_DESCRIPTION SECONDARY_DISMOUNT_NAME " +
            "SECONDARY_DISMOUNT_DESCRIPTION UTILITY_HIVE_NAME UTILITY_HIVE_DESCRIPTION UTILITY_SMOKER_NAME " +
            "UTILITY_SMOKER_DESCRIPTION SPECIAL_QUEEN_NAME SPECIAL_QUEEN_DESCRIPTION BEE_WORKER_NAME BEE_NURSE_NAME " +
            "BEE_GUARD_NAME QUEEN_NAME QUEEN_SUBTITLE").Split(' ');
        foreach (string token in tokens)
        {
            // The check fails if the lookup gives back the bare prefixed key, which would mean no
            // English text was registered for it.
            Assert.NotEqual(Tokens.prefix + token, En(token));
            // BODY_NAME is the one key allowed to read the same in both languages.
            if (token != "BODY_NAME") Assert.NotEqual(En(token), De(token));
        }
        Assert.Contains("140% damage", En("PRIMARY_STING_DESCRIPTION"));
        // The roster replayed from NextType at the default shares 55/30/15, 4 bees, cap 10.
        Assert.Contains("4 bees</style> (2 Workers, 1 Nurse and 1 Guard), plus one more for every 2 levels (up to 10: 6 Workers, 3 Nurses and 1 Guard).",
            En("PASSIVE_DESCRIPTION"));
        Assert.Contains("4 Bienen</style> (2 Arbeiterinnen, 1 Ammenbiene und 1 Wächterin), alle 2 Level kommt eine dazu (bis zu 10: 6 Arbeiterinnen, 3 Ammenbienen und 1 Wächterin).",
            De("PASSIVE_DESCRIPTION"));
    }

    [Fact]
    public void TextsFollowChangedSettings()
    {
        Host.Load();
        float sting = Settings.stingerDamagePercent.Value;
        int cap = Settings.maxBeesCap.Value;
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE writes 175.5 as "175,5", so the checks below expecting "175.5" show the
            // numbers are formatted without the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Settings.stingerDamagePercent.Value = 175.5f;
            // With the default 4 starting bees, one more every 2 levels, a cap of 6 is reached at
            // level 5 (4, then 5 at level 3, then 6 at level 5), so exactly two arrivals are
            // listed.
            Settings.maxBeesCap.Value = 6;
            // The texts are rebuilt only here, so the setting changes above are not seen by the
            // lookups until this call.
            Tokens.Init();
            Assert.Contains("175.5% damage", En("PRIMARY_STING_DESCRIPTION"));
            Assert.Contains("175.5% Schaden", De("PRIMARY_STING_DESCRIPTION"));
            // Up to four arrivals are listed one by one.
            Assert.Contains("; more join as you level up: a Worker at level 3 and a Nurse at level 5.", En("PASSIVE_DESCRIPTION"));
        }
        finally
        {
            // Settings and texts are shared static state, so they are restored and rebuilt even
            // when an assertion fails, keeping other tests on the old values.
            CultureInfo.CurrentCulture = culture;
            Settings.stingerDamagePercent.Value = sting;
            Settings.maxBeesCap.Value = cap;
            Tokens.Init();
        }
    }

    [Theory]
    [InlineData("whipPullMassLimit", 0f, "SECONDARY_WHIP_DESCRIPTION", "pulled")]
    [InlineData("nurseHealPercent", 0f, "KEYWORD_BEES", "Nurses")]
    [InlineData("hiveStaysOnDeath", false, "KEYWORD_BEES", "the Hive stays")]
    [InlineData("revivesPerPlayer", 0, "KEYWORD_SACRIFICE", "revives")]
    [InlineData("explosionDamagePercent", 0f, "KEYWORD_SACRIFICE", "explodes")]
    [InlineData("smokerSpeedDuration", 0f, "UTILITY_SMOKER_DESCRIPTION", "faster")]
    public void SwitchedOffFeatureLeavesItsClauseOut(string setting, object off, string token, string clause)
    {
        Host.Load();
        // The field is read by its name through reflection, and each InlineData value must match
        // that entry's type (float, bool or int), or SetValue throws.
        object entry = typeof(Settings).GetField(setting, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        var value = entry.GetType().GetProperty("Value");
        object on = value.GetValue(entry);
        // These texts are captured before the feature is switched off, as the baseline for the
        // checks below.
        string en = En(token), de = De(token);
        try
        {
            value.SetValue(entry, off);
            Tokens.Init();
            Assert.Contains(clause, en);
            Assert.DoesNotContain(clause, En(token));
            // The clause is English, so for German the test only checks that the text got shorter.
            Assert.True(De(token).Length < de.Length);
        }
        finally
        {
            value.SetValue(entry, on);
            Tokens.Init();
        }
    }
}
