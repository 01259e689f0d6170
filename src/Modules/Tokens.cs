/*
 * Builds every English and German display string for the Hivekeeper character and registers each
 * under a prefixed token through R2API's LanguageAPI. Init first reads the current config values
 * into locals, turning numbers into text with N. It then joins fixed sentences with clauses that
 * appear only when their setting is active, so disabled features are left out of the text. The bee
 * roster text is worked out by replaying BeeContent.NextType: once for the starting swarm in
 * StartSwarm, then once for each later bee, and the results are formatted by the Swarm and Join
 * helpers. Init has to run before any of these tokens are looked up, because the strings exist
 * only after it runs.
 */
using Hivekeeper.SkillStates;
using R2API;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Hivekeeper.Modules
{
    internal static class Tokens
    {
        /// <summary>
        /// Add puts this in front of every token, so "BODY_NAME" is registered as
        /// "HIVEKEEPER_BODY_NAME" in both languages.
        /// </summary>
        internal const string prefix = "HIVEKEEPER_";

        //style constants
        private const string damage = "<style=cIsDamage>";
        /// <summary>
        /// These rich-text openers must each be closed with end; the clause builders below always
        /// pair them inside one concatenation.
        /// </summary>
        private const string utility = "<style=cIsUtility>";
        private const string healing = "<style=cIsHealing>";
        private const string health = "<style=cIsHealth>";
        private const string end = "</style>";

        /// <summary>
        /// This colour tag is put once in front of the first tip in the body description, so all
        /// the tip lines after it take that colour.
        /// </summary>
        private const string tips = "<color=#CCD3E0>";
        /// <summary>
        /// Keyword tokens open with keywordName for the title, close it with end, then open
        /// keywordText for the body, which is closed by the final end.
        /// </summary>
        private const string keywordName = "<style=cKeywordName>";
        private const string keywordText = "<style=cSub>";

        /// <summary>
        /// Reads every setting once, in the order its section uses it, then registers about forty
        /// tokens. Any clause that depends on a value is decided here, so the registered strings
        /// are fixed until Init runs again.
        /// </summary>
        internal static void Init()
        {
            //every number below is read from the config, so the descriptions cannot drift away from what
            //the mod actually does when the values are changed
            string lf = Environment.NewLine;
            // Each tip starts on a new line after a blank line and begins with the "< ! > "
            // marker.
            string tip = lf + lf + "< ! > ";

            // Percent settings are shown as they are stored, so a stingerDamagePercent of 150
            // reads "150% damage".
            string stingDamage = N(Settings.stingerDamagePercent.Value);

            string markDuration = N(Settings.markDuration.Value);
            // Kept as a float rather than text because the Marked keyword checks it against zero
            // before it names a damage bonus.
            float markBonus = Settings.markBonusPercent.Value;

            string whipDamage = N(Settings.whipDamagePercent.Value);
            int whipCharges = Settings.whipCharges.Value;
            // Pulling is mentioned only when the mass limit is positive; a limit of 0 or below
            // leaves the pull clause out of the lash text.
            bool whipPulls = Settings.whipPullMassLimit.Value > 0f;

            string rideTime = N(Settings.rideDuration.Value);
            string rideSpeed = N(Settings.rideSpeedPercent.Value);
            // The rest setting is a fraction of the ride time, so 0.5 becomes 50 and reads "a rest
            // of 50% of the time you rode".
            float rideRest = Settings.rideRestPerSecond.Value * 100f;
            bool rideEquipment = Settings.rideEquipment.Value;

            //the stated hold time is never shorter than aiming plus the minimum charge
            string holdTime = N(Math.Max(Settings.sacrificeHoldTime.Value, HiveUtility.aimWindow + HiveUtility.minChargeTime));
            // The base lockout is always shown; the longer revive figure is added only when a
            // revive is possible.
            float lockout = Settings.sacrificeLockout.Value;
            //the extended window only exists while someone can be revived, so the tooltip has to say so-
            //otherwise a config that disables revives still advertises a lockout the cast never uses
            float reviveLockout = lockout * Math.Max(1f, Settings.sacrificeReviveLockoutFactor.Value);
            // Used below to choose between the full-heal, percentage-heal and cleanse-only
            // wordings.
            float sacrificeHeal = Settings.sacrificeHealPercent.Value;

            // A value of zero or less removes the revive clause and the longer lockout note.
            int revives = Settings.revivesPerPlayer.Value;
            bool hiveSurvives = Settings.hiveStaysOnDeath.Value;

            //the whole bee count is now level-dependent, so the base line only shows the swarm the player is
            //born with, with the rest spelled out as milestones on the passive below
            int maxBees = Settings.maxBeesCap.Value;
            // The starting swarm is clamped to the cap. With baseBees 6 and maxBeesCap 4 the
            // passive says 4 bees, and no milestones are listed because maxBees is not larger.
            int baseBees = Math.Min(Settings.baseMaxBees.Value, maxBees);
            // Each extra bee arrives this many levels after the one before; it is used both for
            // the milestone levels and for the "per level" wording.
            int levelsPerBee = Settings.levelsPerExtraBee.Value;
            // The starting roster, with counts indexed by BeeType cast to int. The loop below
            // clones it and keeps adding to it.
            int[] start = StartSwarm(baseBees);

            string leash = N(Settings.leashRadius.Value);

            string workerDamage = N(Settings.beeDamagePercent.Value);

            float nurseHealing = Settings.nurseHealPercent.Value;
            float nurseBeeHealing = Settings.nurseBeeHealPercent.Value;
            string nurseInterval = N(Settings.nurseInterval.Value);

            float guardShield = Settings.guardBarrierPercent.Value;
            string guardInterval = N(Settings.guardInterval.Value);

            // A bee kind is described only when it can both appear and have an effect. A positive
            // nurseChance with nurseHealPercent 0 still hides the Nurse sentence.
            bool nursesWork = Settings.nurseChance.Value > 0f && nurseHealing > 0f;
            bool guardsWork = Settings.guardChance.Value > 0f && guardShield > 0f;

            string queenHealth = N(Settings.queenHealthPercent.Value);
            string queenTime = N(Settings.queenLifetime.Value);
            string queenDamage = N(Settings.queenShotDamagePercent.Value);
            bool queenItems = Settings.queenInheritsItems.Value;

            string auraRange = N(Settings.auraRadius.Value);
            float auraReduction = Settings.auraDamageReductionPercent.Value;
            float auraHealing = Settings.auraHealPercentPerSecond.Value;

            string smokeRadius = N(Settings.smokerRadius.Value);
            string smokeTime = N(Settings.smokerDuration.Value);
            float smokeBoost = Settings.smokerSpeedPercent.Value;
            float smokeBoostTime = Settings.smokerSpeedDuration.Value;

            //---- body

            Add("BODY_NAME", "Hivekeeper", "Hivekeeper");
            // Add writes the English text as the default and the German text for "de" under the
            // same key.
            Add("BODY_SUBTITLE", "Voice of the Swarm", "Stimme des Schwarms");

            // The tips run together with no line break between the colour tag and the first tip,
            // and a trailing newline ends the block.
            Add("BODY_DESCRIPTION",
                "The Hivekeeper lets a swarm do the fighting: place a hive, point at the prey and keep your bees close to the action." +
                tips + tip + "Place your Hive first. Without it there are no bees and no Royal Jelly." +
                tip + "Bees stay near the Hive. When the fight moves on, use the skill again to move the Hive - your bees come along." +
                tip + "Stinger and Honey Lash mark enemies. Your bees concentrate on whatever your Stinger hit last." +
                tip + "Lash one of your bees to ride it to the next fight, then place your Hive where you land." +
                tip + "Sacrificing the Hive blows it up and can save a fight that is going wrong, but it leaves you without bees for a long time." + lf,

                "Der Hivekeeper lässt einen Schwarm für sich kämpfen: Stock platzieren, auf die Beute zeigen und die Bienen nah am Geschehen halten." +
                tips + tip + "Platziere zuerst deinen Bienenstock. Ohne ihn gibt es keine Bienen und kein Gelée Royale." +
                tip + "Bienen bleiben in der Nähe des Stocks. Zieht der Kampf weiter, versetze den Stock mit demselben Skill - deine Bienen kommen mit." +
                tip + "Stachel und Honigpeitsche markieren Gegner. Deine Bienen stürzen sich auf das, was dein Stachel zuletzt getroffen hat." +
                tip + "Triff eine deiner Bienen mit der Honigpeitsche und reite zum nächsten Kampf - dort setzt du deinen Stock ab." +
                tip + "Den Stock zu opfern sprengt ihn in die Luft und kann einen kippenden Kampf retten, aber danach stehst du lange ohne Bienen da." + lf);

            Add("BODY_OUTRO_FLAVOR", "..and so they left, the swarm humming a little quieter than before.",
                                     "..und so gingen sie, und der Schwarm summte ein wenig leiser als zuvor.");
            Add("BODY_OUTRO_FAILURE", "..and so they vanished, and the hive fell silent.",
                                      "..und so verschwanden sie, und der Stock verstummte.");

            //flavour lore
            Add("BODY_LORE", "\"You want to know how it started? One hive. One. It fell off a cargo pallet in the hold and nobody signed for it." + lf + lf +
                             "I kept them fed. Somebody had to. Sugar ration, a warm spot behind the coolant line. When the ship came apart they stayed with me. Or I stayed with them - I stopped being sure a while ago." + lf + lf +
                             "They do not like this planet. Neither do I. But they are learning it faster than I am, and what they learn, I hear." + lf + lf +
                             "So no, I am not alone down here. I have not been alone for a long time.\"",

                             "\"Du willst wissen, wie es angefangen hat? Ein Stock. Ein einziger. Fiel im Frachtraum von einer Palette, und niemand hat dafür unterschrieben." + lf + lf +
                             "Ich habe sie durchgefüttert. Einer musste es ja tun. Zuckerration, ein warmer Platz hinter der Kühlleitung. Als das Schiff zerbrach, sind sie bei mir geblieben. Oder ich bei ihnen - da bin ich mir schon länger nicht mehr sicher." + lf + lf +
                             "Sie mögen diesen Planeten nicht. Ich auch nicht. Aber sie lernen ihn schneller kennen als ich, und was sie lernen, das höre ich." + lf + lf +
                             "Also nein, ich bin hier unten nicht allein. Ich bin schon lange nicht mehr allein.\"");
            // From here on, the passive text is built from the starting roster and the bees that
            // arrive later.
            Add("SKIN_DEFAULT_NAME", "Default", "Standard");

            //the rest of the swarm, spelled out as the milestones it grows on
            string milestones = "";
            string milestonesDe = "";
            // No milestone text is built when the cap equals the starting size, and the passive
            // then ends straight after the starting swarm.
            if (maxBees > baseBees)
            {
                List<string> steps = new List<string>();
                List<string> stepsDe = new List<string>();

                //work out what each new bee is when it arrives, using the same rotation the swarm uses
                int[] roster = (int[])start.Clone();
                // pending is the swarm size the new bee brings. Each pass tells NextType about
                // every earlier arrival, so the roster lines up with the order given by that
                // rotation.
                for (int pending = baseBees + 1; pending <= maxBees; pending++)
                {
                    BeeType next = BeeContent.NextType(roster, pending);
                    roster[(int)next]++;

                    // The level at which bee number pending joins. With baseBees 3 and
                    // levelsPerExtraBee 2, the fourth bee shows level 3 and the fifth shows level
                    // 5.
                    string level = N(1 + (pending - baseBees) * levelsPerBee);
                    // Any result that is neither Nurse nor Worker is labelled as a Guard.
                    steps.Add((next == BeeType.Nurse ? "a Nurse" : next == BeeType.Worker ? "a Worker" : "a Guard") + " at level " + level);
                    stepsDe.Add((next == BeeType.Nurse ? "eine Ammenbiene" : next == BeeType.Worker ? "eine Arbeiterin" : "eine Wächterin") + " ab Level " + level);
                }

                // Up to four arrivals are listed one by one. With more, the text changes to a rate
                // plus a final total, to keep the tooltip short.
                if (steps.Count <= 4)
                {
                    // Join puts " and " before the last entry, for example "a Nurse at level 2, a
                    // Worker at level 3 and a Guard at level 4".
                    milestones = "; more join as you level up: " + Join(steps, " and ");
                    milestonesDe = "; mit deinem Level kommen weitere dazu: " + Join(stepsDe, " und ");
                }
                else
                {
                    // These lists are taken from the roster after the loop, so they describe the
                    // full swarm at the cap rather than the starting one.
                    string ownList = SwarmListEnglish(roster);
                    string ownListDe = SwarmListGerman(roster);
                    // With levelsPerExtraBee 3 and a cap of 10 this reads ", plus one more for
                    // every 3 levels (up to 10: ...)". The colon and list are left out when the
                    // full swarm has only one kind.
                    milestones = ", plus one more " + (levelsPerBee == 1 ? "per level" : "for every " + N(levelsPerBee) + " levels") + " (up to " + N(maxBees) +
                                 (ownList.Length > 0 ? ": " + ownList : "") + ")";
                    // The German sentence is ordered differently from the English one, with the
                    // rate phrase first and "kommt eine dazu" after it.
                    milestonesDe = ", " + (levelsPerBee == 1 ? "mit jedem Level" : "alle " + N(levelsPerBee) + " Level") + " kommt eine dazu (bis zu " + N(maxBees) +
                                   (ownListDe.Length > 0 ? ": " + ownListDe : "") + ")";
                }
            }
            // The wording depends on whether bees inherit items. Only the version without items
            // mentions attack speed.
            string inheritance_en = Settings.beesInheritItems.Value ? "Bees <style=cIsUtility>inherit most of your items</style> (never your equipment), and their damage and health grow with yours." : "Their damage, attack speed and health <style=cIsUtility>grow with yours</style>.";
            string inheritance_de = Settings.beesInheritItems.Value ? "Bienen <style=cIsUtility>erben die meisten deiner Items</style> (nie deine Ausrüstung), und ihr Schaden und ihr Leben wachsen mit deinen." : "Ihr Schaden, ihr Angriffstempo und ihr Leben <style=cIsUtility>wachsen mit deinen</style>.";

            Add("PASSIVE_NAME", "Hive Mind", "Schwarmgeist");
            // Reads as a count, then an optional breakdown, then the milestones. For example, if
            // StartSwarm gave 2 Workers and 1 Nurse: "3 bees (2 Workers and 1 Nurse); more join as
            // you level up: ...". A single bee takes the singular "bee".
            Add("PASSIVE_DESCRIPTION",
                "Your <style=cIsUtility>Hive</style> hatches a swarm of <style=cIsDamage>" + N(baseBees) + (baseBees == 1 ? " bee" : " bees") + end +
                SwarmEnglish(start) + milestones + ". " + inheritance_en + " Holding the Jump key lets you <style=cIsUtility>hover</style>.",

                "Aus deinem <style=cIsUtility>Bienenstock</style> schlüpft ein Schwarm von <style=cIsDamage>" + N(baseBees) + (baseBees == 1 ? " Biene" : " Bienen") + end +
                SwarmGerman(start) + milestonesDe + ". " + inheritance_de + " Hältst du die Sprungtaste, <style=cIsUtility>schwebst</style> du.");

            //---- keywords

            Add("KEYWORD_MARKED", keywordName + "Marked" + end + keywordText +
                "Your bees attack Marked enemies first" + (markBonus > 0f ? " and their attacks deal <style=cIsDamage>+" + N(markBonus) + "% damage</style> to them" : "") +
                ". Lasts " + markDuration + " seconds." + end,

                keywordName + "Markiert" + end + keywordText +
                "Deine Bienen greifen markierte Gegner zuerst an" + (markBonus > 0f ? " und verursachen an ihnen mit ihren Angriffen <style=cIsDamage>+" + N(markBonus) + "% Schaden</style>" : "") +
                ". Hält " + markDuration + " Sekunden." + end);

            // Workers are always described. The Nurse and Guard sentences, the clause about hurt
            // bees and the note that the Hive survives death each appear only when their setting
            // is active.
            Add("KEYWORD_BEES", keywordName + "Bees" + end + keywordText +
                "<style=cIsDamage>Workers</style> attack for <style=cIsDamage>" + workerDamage + "% damage</style>." +
                (nursesWork ? " <style=cIsHealing>Nurses</style> heal survivors near the Hive for " + N(nurseHealing) + "% of their health every " + nurseInterval + " seconds" +
                               (nurseBeeHealing > 0f ? ", and hurt bees when no survivor needs it" : "") + "." : "") +
                (guardsWork ? " <style=cIsUtility>Guards</style> give them " + N(guardShield) + "% barrier every " + guardInterval + " seconds." : "") +
                " Bees stay within " + leash + " m of the Hive and are lost when it is sacrificed." +
                (hiveSurvives ? " If you die, the Hive stays and its bees fight on." : "") + end,

                keywordName + "Bienen" + end + keywordText +
                "<style=cIsDamage>Arbeiterinnen</style> greifen für <style=cIsDamage>" + workerDamage + "% Schaden</style> an." +
                (nursesWork ? " <style=cIsHealing>Ammenbienen</style> heilen Überlebende beim Stock alle " + nurseInterval + " Sekunden um " + N(nurseHealing) + "% ihres Lebens" +
                               (nurseBeeHealing > 0f ? ", und verletzte Bienen, wenn kein Überlebender Heilung braucht" : "") + "." : "") +
                (guardsWork ? " <style=cIsUtility>Wächterinnen</style> geben ihnen alle " + guardInterval + " Sekunden " + N(guardShield) + "% Barriere." : "") +
                " Bienen bleiben im Umkreis von " + leash + " m um den Stock und gehen verloren, wenn er geopfert wird." +
                (hiveSurvives ? " Stirbst du, bleibt der Stock stehen und seine Bienen kämpfen weiter." : "") + end);

            //the Sacrifice tooltip, assembled from whichever of healing and revives is actually active, so every
            //combination of sacrificeHealPercent and revivesPerPlayer reads as a true statement
            string sacrificedHealing = sacrificeHeal >= 100f ? "<style=cIsHealing>Fully heals</style> and cleanses all survivors"
                                     : sacrificeHeal > 0f ? "Heals all survivors for <style=cIsHealing>" + N(sacrificeHeal) + "% of their health</style> and cleanses them"
                                     : "Cleanses all survivors";
            // Same three levels as the English text. 100 or more reads as a full heal, a positive
            // value names the percentage, and anything else leaves only the cleanse.
            string sacrificedHealingDe = sacrificeHeal >= 100f ? "<style=cIsHealing>Heilt alle Überlebenden vollständig</style> und befreit sie von negativen Effekten"
                                       : sacrificeHeal > 0f ? "Heilt alle Überlebenden um <style=cIsHealing>" + N(sacrificeHeal) + "% ihres Lebens</style> und befreit sie von negativen Effekten"
                                       : "Befreit alle Überlebenden von negativen Effekten";

            // Left empty when revives are off, so the Sacrifice sentence then ends straight after
            // the healing clause.
            string revive = "", reviveDe = "";
            // The lockout number is styled as health. The revive note added below sits outside
            // this styled part.
            string lockoutClause = health + N(lockout) + " seconds</style>";
            string lockoutClauseDe = health + N(lockout) + " Sekunden</style>";
            // Revive counts of zero or below skip this block completely, together with the longer
            // lockout note.
            if (revives > 0)
            {
                // Counts 1 and 2 use words, 99 or more shows no count, and any other positive
                // value shows its number, for example " (each player up to 3 times per stage)".
                string times = revives == 2 ? " (each player up to twice per stage)"
                             : revives == 1 ? " (each player once per stage)"
                             : revives >= 99 ? ""
                             : " (each player up to " + N(revives) + " times per stage)";
                string timesDe = revives == 2 ? " (jeden Spieler bis zu zweimal pro Stage)"
                               : revives == 1 ? " (jeden Spieler einmal pro Stage)"
                               : revives >= 99 ? ""
                               : " (jeden Spieler bis zu " + N(revives) + "-mal pro Stage)";

                revive = " and <style=cIsHealing>revives</style> the dead" + times;
                reviveDe = " und <style=cIsHealing>belebt Tote wieder</style>" + timesDe;

                // The factor was clamped to at least 1, so a factor of 1 or less gives the same
                // number as lockout and adds nothing. For lockout 30 and factor 2 this reads "30
                // seconds (60 if someone was revived)".
                if (reviveLockout > lockout)
                {
                    lockoutClause = lockoutClause + " (" + N(reviveLockout) + " if someone was revived)";
                    lockoutClauseDe = lockoutClauseDe + " (" + N(reviveLockout) + ", wenn jemand wiederbelebt wurde)";
                }
            }

            //the blast itself is optional now, so the tooltip leads with it only when there is one
            string blast = "", blastDe = "";
            // With zero or negative blast damage the whole explosion sentence is left out, and the
            // Sacrifice text goes straight from "Destroys the Hive" to the healing part.
            float blastDamage = Settings.explosionDamagePercent.Value;
            // Radius, root and slow are read only here because they are shown only when there is a
            // blast.
            if (blastDamage > 0f)
            {
                string blastRange = N(Settings.explosionRadius.Value);
                float blastRoot = Settings.explosionRootDuration.Value;
                float blastSlow = Settings.explosionSlowDuration.Value;

                // Root and slow are chained. Both give ", roots enemies for X seconds, then slows
                // them", slow alone gives ", slows enemies", and the sentence always ends with
                // Marking and ". ".
                blast = "The Hive explodes for " + damage + N(blastDamage) + "% damage" + end + " within " + blastRange + " m" +
                        (blastRoot > 0f ? ", " + utility + "roots" + end + " enemies for " + N(blastRoot) + " seconds" : "") +
                        (blastSlow > 0f ? (blastRoot > 0f ? ", then " + utility + "slows" + end + " them" : ", " + utility + "slows" + end + " enemies") : "") +
                        " and " + utility + "Marks" + end + " them. ";
                // The German root clause puts the duration before "fest", and "danach" follows
                // "verlangsamt" to keep the same order as the English.
                blastDe = "Der Stock explodiert für " + damage + N(blastDamage) + "% Schaden" + end + " im Umkreis von " + blastRange + " m" +
                          (blastRoot > 0f ? ", hält Gegner " + N(blastRoot) + " Sekunden " + utility + "fest" + end : "") +
                          (blastSlow > 0f ? (blastRoot > 0f ? ", " + utility + "verlangsamt" + end + " sie danach" : ", " + utility + "verlangsamt" + end + " Gegner") : "") +
                          " und " + utility + "markiert" + end + " sie. ";
            }

            // Built as "Destroys the Hive and its bees. " plus the optional blast plus the healing
            // text plus the optional revive clause, then the lockout. For that reason the blast
            // ends with ". " and the healing text starts with a capital letter.
            Add("KEYWORD_SACRIFICE", keywordName + "Sacrifice" + end + keywordText +
                "Destroys the Hive and its bees. " + blast + sacrificedHealing + revive + ". " +
                "No new Hive for " + lockoutClause + "; meanwhile <style=cIsUtility>Smoker</style> replaces this skill." + end,

                keywordName + "Opfern" + end + keywordText +
                "Zerstört den Stock und seine Bienen. " + blastDe + sacrificedHealingDe + reviveDe + ". " +
                "Kein neuer Stock für " + lockoutClauseDe + "; so lange ersetzt <style=cIsUtility>Räuchern</style> diesen Skill." + end);

            // The equipment note and the rest sentence depend on rideEquipment and rideRest. The
            // German switches between "sind" and "ist" to match whether one or two things can be
            // used.
            Add("KEYWORD_RIDE", keywordName + "Riding" + end + keywordText +
                "You shrink, sit on the bee and fly wherever you look at <style=cIsUtility>" + rideSpeed + "% movement speed</style> (Jump climbs) for up to " + rideTime +
                " seconds, then it throws you off. Meanwhile the bee may leave the Hive's territory." +
                " Only <style=cIsDamage>Stinger</style>" + (rideEquipment ? " and your equipment" : "") + " can be used; press Honey Lash again to jump off." +
                (rideRest > 0f ? " Afterwards your bees need a rest of " + N(rideRest) + "% of the time you rode before you can mount again." : "") +
                " A lash that hits an enemy never catches a bee." + end,

                keywordName + "Reiten" + end + keywordText +
                "Du schrumpfst, setzt dich auf die Biene und fliegst mit <style=cIsUtility>" + rideSpeed + "% Bewegungstempo</style> dorthin, wohin du schaust (mit der Sprungtaste steigst du) - bis zu " + rideTime + " Sekunden, dann wirft sie dich ab." +
                " Währenddessen darf die Biene das Revier des Stocks verlassen. Nur der <style=cIsDamage>Stachel</style>" + (rideEquipment ? " und deine Ausrüstung sind" : " ist") + " nutzbar; drück die Honigpeitsche erneut, um abzuspringen." +
                (rideRest > 0f ? " Danach brauchen deine Bienen eine Pause von " + N(rideRest) + "% der gerittenen Zeit, bevor du wieder aufsteigen kannst." : "") +
                " Trifft der Hieb einen Gegner, fängt er keine Biene." + end);

            //---- skills

            Add("PRIMARY_STING_NAME", "Stinger", "Stachel");
            // Marking here is what lets the Marked keyword's bonus apply to the Stinger target.
            Add("PRIMARY_STING_DESCRIPTION",
                "Fire a stinger for <style=cIsDamage>" + stingDamage + "% damage</style>. <style=cIsUtility>Marks</style> the enemy, and your bees <style=cIsUtility>concentrate on it</style>.",
                "Verschieße einen Stachel für <style=cIsDamage>" + stingDamage + "% Schaden</style>. <style=cIsUtility>Markiert</style> den Gegner, und deine Bienen <style=cIsUtility>stürzen sich auf ihn</style>.");

            Add("SECONDARY_WHIP_NAME", "Honey Lash", "Honigpeitsche");
            // The charge count is shown only above one, so a single charge adds no sentence.
            Add("SECONDARY_WHIP_DESCRIPTION",
                "<style=cIsDamage>Stunning</style>. <style=cIsUtility>Agile</style>. Crack a honey whip for <style=cIsDamage>" + whipDamage + "% damage</style> against every enemy along it. Hit enemies are <style=cIsUtility>Marked</style>" +
                (whipPulls ? " and light ones are <style=cIsUtility>pulled</style> to you" : "") + ". Lash one of your <style=cIsUtility>bees</style> to <style=cIsUtility>ride</style> it." +
                (whipCharges > 1 ? " Hold up to " + N(whipCharges) + "." : ""),

                "<style=cIsDamage>Schockend</style>. <style=cIsUtility>Flink</style>. Lass eine Honigpeitsche knallen: Jeder Gegner entlang des Hiebs erleidet <style=cIsDamage>" + whipDamage + "% Schaden</style> und wird <style=cIsUtility>markiert</style>" +
                (whipPulls ? ", leichte Gegner werden zu dir <style=cIsUtility>gezogen</style>" : "") + ". Triffst du eine deiner <style=cIsUtility>Bienen</style>, <style=cIsUtility>reitest</style> du auf ihr." +
                (whipCharges > 1 ? " Bis zu " + N(whipCharges) + " Ladungen." : ""));

            Add("SECONDARY_DISMOUNT_NAME", "Jump Off", "Abspringen");
            Add("SECONDARY_DISMOUNT_DESCRIPTION", "Jump off your bee.", "Spring von deiner Biene ab.");

            Add("UTILITY_HIVE_NAME", "Hive", "Bienenstock");
            // The hold time is the clamped value from above, so the text never names a time
            // shorter than aiming plus the minimum charge.
            Add("UTILITY_HIVE_DESCRIPTION",
                "Hold to aim, release to <style=cIsUtility>place your Hive</style>. If a Hive already stands, this moves it and <style=cIsUtility>your bees follow</style>. " +
                "Keep holding for " + holdTime + " seconds to <style=cIsHealing>Sacrifice</style> the Hive instead; letting go early cancels.",

                "Halten zum Zielen, loslassen zum <style=cIsUtility>Platzieren deines Bienenstocks</style>. Steht schon ein Stock, wird er versetzt und <style=cIsUtility>deine Bienen folgen</style>. Hältst du insgesamt " + holdTime + " Sekunden, <style=cIsHealing>opferst</style> du stattdessen den Stock; vorher loslassen bricht ab.");

            // The speed sentence needs both a positive boost and a positive duration; either at
            // zero removes it.
            bool smokerBoosts = smokeBoost > 0f && smokeBoostTime > 0f;

            Add("UTILITY_SMOKER_NAME", "Smoker", "Räuchern");
            // The 50% slow is written into the text directly and does not come from the config.
            Add("UTILITY_SMOKER_DESCRIPTION",
                "<style=cIsUtility>Agile</style>. Puff a cloud of smoke that stays where you are for " + smokeTime + " seconds: enemies within " + smokeRadius + " m of it are <style=cIsUtility>slowed by 50%</style> while inside." +
                (smokerBoosts ? " You move <style=cIsUtility>" + N(smokeBoost) + "% faster</style> for " + N(smokeBoostTime) + " seconds." : "") + " Replaces Hive while no new Hive can be placed after a Sacrifice.",

                "<style=cIsUtility>Flink</style>. Stoß eine Rauchwolke aus, die " + smokeTime + " Sekunden dort bleibt, wo du stehst: Gegner im Umkreis von " + smokeRadius + " m werden darin <style=cIsUtility>um 50% verlangsamt</style>." +
                (smokerBoosts ? " Du bist " + N(smokeBoostTime) + " Sekunden lang <style=cIsUtility>" + N(smokeBoost) + "% schneller</style>." : "") + " Ersetzt den Bienenstock, solange nach dem Opfern kein neuer platziert werden kann.");

            // Left empty when both aura effects are zero, so the Vagrant sentence then goes
            // straight to ". The cooldown starts ...".
            string aura = "", auraDe = "";
            if (auraReduction > 0f || auraHealing > 0f)
            {
                // " and " is added only when both effects are present. With 20 and 2 this reads ";
                // allies within R m of it take 20% less damage and heal 2% health per second".
                aura = "; allies within " + auraRange + " m of it " +
                       (auraReduction > 0f ? "take " + utility + N(auraReduction) + "% less damage" + end : "") +
                       (auraReduction > 0f && auraHealing > 0f ? " and " : "") +
                       (auraHealing > 0f ? "heal " + healing + N(auraHealing) + "% health" + end + " per second" : "");
                auraDe = "; Verbündete im Umkreis von " + auraRange + " m " +
                         (auraReduction > 0f ? "erleiden " + utility + N(auraReduction) + "% weniger Schaden" + end : "") +
                         (auraReduction > 0f && auraHealing > 0f ? " und " : "") +
                         (auraHealing > 0f ? "heilen " + healing + N(auraHealing) + "% Leben" + end + " pro Sekunde" : "");
            }

            Add("SPECIAL_QUEEN_NAME", "Royal Jelly", "Gelée Royale");
            // When the Vagrant inherits items the critical-chance clause is left out. The aura
            // clause is put in just before the final cooldown sentence.
            Add("SPECIAL_QUEEN_DESCRIPTION",
                utility + "Requires a Hive." + end + " A <style=cIsDamage>Honey Vagrant</style> with " + healing + queenHealth + "% of your health" + end +
                " hatches from the Hive for " + queenTime + " seconds" + (queenItems ? " and <style=cIsUtility>inherits most of your items</style>" : "") +
                ". It fires honey at the enemy you ping or Mark for <style=cIsDamage>" + queenDamage + "% damage</style> per second, with your attack speed" + (queenItems ? "" : " and critical chance") +
                aura + ". The cooldown starts when the Vagrant is gone.",

                utility + "Benötigt einen Bienenstock." + end + " Aus dem Stock schlüpft für " + queenTime + " Sekunden ein <style=cIsDamage>Honig-Vagabund</style> mit " + healing + queenHealth + "% deines Lebens" + end +
                (queenItems ? " und <style=cIsUtility>erbt die meisten deiner Items</style>" : "") +
                ". Er verschießt Honig auf den Gegner, den du anpingst oder markierst, für <style=cIsDamage>" + queenDamage + "% Schaden</style> pro Sekunde, mit deinem Angriffstempo" + (queenItems ? "" : " und deiner Krit-Chance") +
                auraDe + ". Die Abklingzeit beginnt, wenn der Vagabund verschwunden ist.");

            //---- summons

            Add("BEE_WORKER_NAME", "Worker Bee", "Arbeiterin");
            // Names of the summoned bodies. They are plain text and do not depend on any setting.
            Add("BEE_NURSE_NAME", "Nurse Bee", "Ammenbiene");
            Add("BEE_GUARD_NAME", "Guard Bee", "Wächterin");
            Add("QUEEN_NAME", "Honey Vagrant", "Honig-Vagabund");
            Add("QUEEN_SUBTITLE", "Queen of the Hive", "Königin des Stocks");
        }

        //the swarm the player is born with
        private static int[] StartSwarm(int size)
        {
            // Starts from three zero counts and asks NextType for size bees one at a time. The
            // roster is updated after each answer, so each call sees the bees chosen so far. Each
            // call gets the whole size, as HiveController.SpawnBee passes the level-1 cap for
            // every bee of this swarm; a running size would list another roster than it hatches.
            int[] roster = new int[3];
            for (int i = 0; i < size; i++) roster[(int)BeeContent.NextType(roster, size)]++;
            return roster;
        }

        //a parenthesised roster, or nothing at all when there are none of a kind to name
        private static string SwarmEnglish(int[] swarm)
        {
            // When a breakdown list exists it is wrapped as " (…)"; otherwise nothing is added,
            // because the count already covers it.
            string list = SwarmListEnglish(swarm);
            return list.Length > 0 ? " (" + list + ")" : "";
        }

        /// <summary>
        /// The German version of the same wrapping, using the German names.
        /// </summary>
        private static string SwarmGerman(int[] swarm)
        {
            string list = SwarmListGerman(swarm);
            return list.Length > 0 ? " (" + list + ")" : "";
        }

        /// <summary>
        /// Adds an entry for each kind with a non-zero count, in the order Worker, Nurse, Guard,
        /// and chooses singular or plural from that count.
        /// </summary>
        private static string SwarmListEnglish(int[] swarm)
        {
            List<string> parts = new List<string>();
            if (swarm[(int)BeeType.Worker] > 0) parts.Add(N(swarm[(int)BeeType.Worker]) + (swarm[(int)BeeType.Worker] == 1 ? " Worker" : " Workers"));
            if (swarm[(int)BeeType.Nurse] > 0) parts.Add(N(swarm[(int)BeeType.Nurse]) + (swarm[(int)BeeType.Nurse] == 1 ? " Nurse" : " Nurses"));
            if (swarm[(int)BeeType.Guard] > 0) parts.Add(N(swarm[(int)BeeType.Guard]) + (swarm[(int)BeeType.Guard] == 1 ? " Guard" : " Guards"));

            //only spell out a list with more than one kind in it, otherwise the number above already says it
            return parts.Count < 2 ? "" : Join(parts, " and ");
        }

        /// <summary>
        /// The same structure as the English list. The German singular and plural forms are spelled
        /// out in full for each kind.
        /// </summary>
        private static string SwarmListGerman(int[] swarm)
        {
            List<string> parts = new List<string>();
            if (swarm[(int)BeeType.Worker] > 0) parts.Add(N(swarm[(int)BeeType.Worker]) + (swarm[(int)BeeType.Worker] == 1 ? " Arbeiterin" : " Arbeiterinnen"));
            if (swarm[(int)BeeType.Nurse] > 0) parts.Add(N(swarm[(int)BeeType.Nurse]) + (swarm[(int)BeeType.Nurse] == 1 ? " Ammenbiene" : " Ammenbienen"));
            if (swarm[(int)BeeType.Guard] > 0) parts.Add(N(swarm[(int)BeeType.Guard]) + (swarm[(int)BeeType.Guard] == 1 ? " Wächterin" : " Wächterinnen"));

            // Leaving out lists with a single kind also means Join is only reached here with at
            // least two entries.
            return parts.Count < 2 ? "" : Join(parts, " und ");
        }

        //"A, B and C" for three or more, "A and B" for two, "A" for one
        private static string Join(List<string> parts, string last)
        {
            // parts must hold at least one entry. Entries are joined with ", ", except the last,
            // which gets the given word: three parts give "A, B and C".
            string result = parts[0];
            for (int i = 1; i < parts.Count; i++) result = result + (i == parts.Count - 1 ? last : ", ") + parts[i];
            return result;
        }

        //formats a number with at most two decimals, independent of the system culture
        private static string N(float value)
        {
            // "0.##" rounds to at most two decimals and drops trailing zeros: 3 becomes "3", 12.5
            // stays "12.5" and 0.333 becomes "0.33". The invariant culture also puts a period in
            // the German text.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void Add(string token, string english, string german)
        {
            // The same prefixed key is registered twice, first with the English text and then with
            // the German text tagged "de".
            LanguageAPI.Add(prefix + token, english);
            LanguageAPI.Add(prefix + token, german, "de");
        }
    }
}
