/*
 * Calls FormatParser's static methods directly on plain Hashtables of story variables, checking
 * the text each pass returns and the variables it sets. Covered are macros, conditionals, markup,
 * stat tags, trait tests, battles, morale and link parsing. No scene is driven here: the
 * constructor only resets the engine, and Traits builds a shared ranked-trait table.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>FormatParser's markup, conditionals, links and test outcomes.</summary>
    public class ParserTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the scene is reset before every test.
        /// </summary>
        public ParserTests()
        {
            Engine.ResetScene();
        }

        /// <summary>
        /// Builds three traits and applies one trait tag, which also writes the ranking read as
        /// $traits_sorted_N.
        /// </summary>
        static Hashtable Traits()
        {
            Hashtable v = new Hashtable
            {
                ["$trait_a"] = 2, ["$trait_a_name"] = "Alpha",
                ["$trait_b"] = 1, ["$trait_b_name"] = "Beta",
                ["$trait_c"] = 0, ["$trait_c_name"] = "Gamma",
            };
            FormatParser.ParseSetTrait("[trait a 1]", 0, v);
            return v;
        }

        [Fact]
        public void SetComputesValuesAndPrintFloorsNumbers()
        {
            Hashtable v = new Hashtable();
            // $gold becomes 5 and then it * 3 = 15, stored as a float. $half is 7.5, printed
            // floored as 7; $more is 17 and $less is 3 - 15 = -12.
            PassageTextResult r = FormatParser.ParsePassageText(
                "(set: $gold to 5)(set: $gold to it * 3)(set: $half to $gold / 2)(set: $more to $gold + 2)" +
                "(set: $less to 3 - $gold)(set: $name to \"Ann\")(set: $brave to true)(set: $map to (datamap: \"a\", 1, \"b\", \"two\"))" +
                "(set: $map's c to 3)(set: $ok to $brave and $more > 16)Gold (print: $gold), half (print: $half), (print: $name).", 0, v);
            Assert.Equal("Gold 15, half 7, Ann.", r.text);
            Assert.Equal(15f, v["$gold"]);
            Assert.Equal(17, v["$more"]);
            Assert.Equal(-12, v["$less"]);
            Assert.Equal(true, v["$brave"]);
            Assert.Equal(true, v["$ok"]);
            Hashtable map = (Hashtable)v["$map"];
            Assert.Equal(new object[] { 1, "two", 3 }, new[] { map["a"], map["b"], map["c"] });
            // A possessive reads a key of a datamap, and a missing variable reads 0.
            Assert.Equal(3, FormatParser.GetVariableValue("$map's c", v));
            Assert.Equal(0, FormatParser.GetVariableValue("$missing", v));

            // Here it is 2, so 2 * 2 stores 4 as a float.
            FormatParser.ParsePassageText("(set: $wit to 2)(set: $wit to it * $wit)", 0, v);
            Assert.Equal(4f, v["$wit"]);
        }

        [Fact]
        public void ConditionalsPickTheBranchLeftToRight()
        {
            Hashtable v = new Hashtable { ["$gold"] = 15, ["$flag"] = false, ["$map"] = new Hashtable { ["key"] = 1 } };
            string Parse(string text) => FormatParser.ParsePassageText(text, 0, v).text;
            Assert.Equal("rich", Parse("(if: $gold > 10)[rich](else:)[poor]"));
            Assert.Equal("exact", Parse("(if: $gold < 10)[rich](else-if: $gold is 15)[exact](else:)[poor]"));
            Assert.Equal("poor", Parse("(if: $gold < 10)[rich](else-if: $gold is 16)[exact](else:)[poor]"));
            Assert.Equal("", Parse("(if: $flag)[shown]"));
            Assert.Equal("a", Parse("(if: not $flag)[a]"));
            Assert.Equal("y", Parse("(if: $flag or $gold is 15 and $gold > 20)[x](else:)[y]"));
            Assert.Equal("x", Parse("(if: $gold is 15 and $flag or $gold > 10)[x](else:)[y]"));
            Assert.Equal("y", Parse("(if: $flag or $flag and $gold is 15)[x](else:)[y]"));
            Assert.Equal("y", Parse("(if: $gold is 15 and $flag)[x](else:)[y]"));
            Assert.Equal("has", Parse("(if: $map contains \"key\")[has]"));
            // The inner if is evaluated inside the chosen hook, and the text after the outer hook
            // is kept.
            Assert.Equal("b then", Parse("(if: $gold > 10)[(if: $flag)[a](else:)[b]] then"));
        }

        [Fact]
        public void MarkupBecomesRichTextAndPutAppends()
        {
            Hashtable v = new Hashtable { ["$gold"] = 15 };
            PassageTextResult r = FormatParser.ParsePassageText(
                "<!-- note -->(color: red)[Red](#ff0000)[Hex](size: 20)[Big](font: \"Sans\")[Plain](put: \"met\" into $log)(put: $gold into $log)", 0, v);
            // The HTML comment and the macros disappear. Color names and hex codes become color
            // tags, and put with an unset $log starts a list that collects both values.
            Assert.Equal("<red>Red</color><#ff0000>Hex</color><size=20>Big</size><font=\"Sans\">Plain</font>", r.text);
            Assert.Equal(new ArrayList { "met", 15 }, v["$log"]);
            // A bracketed phrase that is not a macro stays as written, and inline becomes a sprite
            // tag.
            Assert.Equal("Hi (there) <sprite=star>", FormatParser.ParsePassageText("Hi (there) (inline: star)", 0, v).text);
            Assert.Equal("The gate opens", FormatParser.ParseTextEffectFromTag("[effect fade &quot;The gate opens&quot;]").text);

            // A gesture stops the pass; one the resume point has passed is skipped.
            PassageTextResult g = FormatParser.ParsePassageText("\n\n[gesture swipe]after", 0, v);
            Assert.Equal("[xgesture swipe]after", g.text);
            Assert.Equal(1, g.endIndex);
            Assert.Equal("[xtap]after", FormatParser.ParsePassageText("(set: $a to 1)\n[tap]after", 0, v).text);
            // Wiki style marks become rich text tags, and the &#39; entity becomes a typographic
            // apostrophe.
            Assert.Equal("<i>a</i> <b>b</b> <sup>c</sup> it’s", FormatParser.ReplaceStyleTags("//a// ''b'' ^^c^^ it&#39;s"));
        }

        [Fact]
        public void StatTagsChangeVariablesOnceAndStay()
        {
            Hashtable v = new Hashtable
            {
                ["$skill_strength"] = 1, ["$planehp_engine"] = 5, ["$retinue"] = new Hashtable { ["spears"] = 2 },
                ["$relation_m"] = new Hashtable { ["value"] = 14 }, ["$relation_n"] = new Hashtable { ["value"] = 1 },
            };
            // The first pass applies each tag and marks it with an x, so the second pass on its
            // output changes nothing. Strength goes 1 to 3, engine 5 to 4 and spears 2 to 5, while
            // relation m reads 15 rather than 19 and n reads 0 rather than -3.
            string text = FormatParser.ParsePassageText("[skill strength 2][damage engine 1][retinue spears 3][relation m 5 \"x\"][relation n -4 \"y\"]", 0, v).text;
            Assert.Equal("[xskill strength 2][xdamage engine 1][xretinue spears 3][xrelation m 5 \"x\"][xrelation n -4 \"y\"]", text);
            FormatParser.ParsePassageText(text, 0, v);
            Assert.Equal(3, v["$skill_strength"]);
            Assert.Equal(4, v["$planehp_engine"]);
            Assert.Equal(5, ((Hashtable)v["$retinue"])["spears"]);
            Assert.Equal(15, ((Hashtable)v["$relation_m"])["value"]);
            Assert.Equal(0, ((Hashtable)v["$relation_n"])["value"]);
            Assert.Equal(true, ((Hashtable)v["$relation_m"])["sighted"]);
            // The x-prefixed marker is passed in, and the parsed relation compares equal by its
            // name, amount and text.
            Assert.Equal(new RelationVariable("m", 5, "x"), FormatParser.ParseRelationFromTag("[xrelation m 5 \"x\"]", "[xrelation"));
        }

        [Fact]
        public void TraitTestsRankTraitsAgainstTheDifficulty()
        {
            Hashtable v = Traits();
            Assert.Equal("$trait_a", v["$traits_sorted_0"]);
            Assert.Equal("$trait_c", v["$traits_sorted_2"]);

            // A failed test stops the pass at its tag: the set after it is not run, and
            // dice_roll_data names the tested trait. Parsing again from r.endIndex keeps the
            // outcome, runs the set and drops its macro.
            PassageTextResult r = FormatParser.ParsePassageText("Before [test 2 c] (set: $x to 1)after", 0, v);
            Assert.Equal("Before [xtest:False]//Your Gamma failed you!// (set: $x to 1)after", r.text);
            Assert.False(v.ContainsKey("$x"));
            Assert.Equal("c", v["dice_roll_data"]);
            Assert.Equal("Before [xtest:False]//Your Gamma failed you!// after", FormatParser.ParsePassageText(r.text, r.endIndex, v).text);

            // Traits a and b together meet difficulty 2, and trait c meets difficulty 1.
            FormatParser.ParseTest("[test 2 a b]", 0, v);
            Assert.Equal(true, v["$is_test_successful"]);
            FormatParser.ParseTest("[test 1 c]", 0, v);
            Assert.Equal(true, v["$is_test_successful"]);
        }

        [Fact]
        public void BattleAndMoraleDecideOnTheirScores()
        {
            Hashtable v = new Hashtable();
            // The tag carries a score of 49. Winner and loser results are stored as floats, and
            // dice_roll_data is set to battle.
            Assert.StartsWith("[xbattle:49]//You were victorious", FormatParser.ParseBattle("[battle 2,3,10,1,5,8]", 0, v));
            Assert.Equal(0.51f, (float)v["$battle_result_loser"], 3);
            Assert.Equal(0.755f, (float)v["$battle_result_winner"], 3);
            Assert.Equal("battle", v["dice_roll_data"]);
            FormatParser.ParseBattle("[battle 0,0,1,0,10,50]", 0, v);
            Assert.Equal(false, v["$is_test_successful"]);

            // Equal values give high morale, while a first value above the second gives low
            // morale.
            Assert.Equal("[xmorale:True]//Your retinue morale is high!//", FormatParser.ParseMorale("[morale 5,5]", 0, v));
            Assert.Equal("[xmorale:False]//Your retinue morale is low!//", FormatParser.ParseMorale("[morale 6,5]", 0, v));
        }

        [Fact]
        public void LinksAreCollectedWithTheirRequirements()
        {
            // Plain, arrow and pipe links give the target as Name and the shown words as Text.
            // Each link is cut from the text, leaving its surrounding spaces.
            PassageLinksResult result = FormatParser.ParsePassageLinks("Go [[North]] or [[the gate->Gate]] or [[Back|Start]]");
            Assert.Equal("Go  or  or ", result.text);
            Assert.Equal(new[] { "North", "Gate", "Start" }, result.links.ConvertAll(l => l.Name));
            Assert.Equal(new[] { "North", "the gate", "Back" }, result.links.ConvertAll(l => l.Text));

            // A passage without links gets one gameover link.
            PassageLink end = Assert.Single(FormatParser.ParsePassageLinks("No way out.").links);
            Assert.Equal("gameover", end.Name);
            Assert.Equal("Game Over", end.Text);

            // An ampersand after the colon names the variable that must be true, while other text
            // after the colon sets no requirement. The plain North link, which has none, passes on
            // an empty table.
            PassageLink locked = new PassageLink("[[Open->Vault: &has_key]]");
            Assert.Equal("$has_key", locked.Requirement);
            Assert.True(locked.IsRequirementSuccessful(new Hashtable { ["$has_key"] = true }));
            Assert.False(locked.IsRequirementSuccessful(new Hashtable { ["$has_key"] = false }));
            Assert.Null(new PassageLink("[[Wait->Gate: at dawn]]").Requirement);
            Assert.True(result.links[0].IsRequirementSuccessful(new Hashtable()));

            // The text is split around tags and trimmed, and punctuation right after a tag becomes
            // its own piece.
            Assert.Equal(new List<string> { "Text", "[xskill a 1]", "more", "[image x.png]" },
                FormatParser.SplitPassageText(" Text [xskill a 1]\n more [image x.png]"));
            Assert.Equal(new List<string> { "[xskill a 1]", "." }, FormatParser.SplitPassageText("[xskill a 1]."));
        }
    }
}
