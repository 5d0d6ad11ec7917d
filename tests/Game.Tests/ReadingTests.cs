/*
 * Drives chapter 1 through the console host, from the chapter list to its victory and game-over
 * endings, and checks what the screen and the chapter's checkpoint show at each step. Most tests
 * begin with OpenChapter1 or ReadToTheDuel and move on with TurnPage, Choose and Roll. Each of
 * these waits a fixed time after its command, so the page animations finish before Look reads the
 * screen. Restart builds the scene again on the same data folder, so whatever survives it must
 * have been kept by the game in that folder.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Jobs 6 to 12: chapters, reading, choices, tests, stats, chapter end, continue.</summary>
    public class ReadingTests : Scene
    {
        [Fact]
        public void ChapterListBeginsContinuesAndGatesChapterTwo()
        {
            // Opening the chapter is enough to mark it READING, before any page is turned.
            OpenChapter1();
            Shows("The rain had not stopped");
            Assert.Equal(StoryStatus.READING, GameController.instance.GetCheckPoint("chapter1").status);
            // The page after one turn is kept so the chapter list can be shown to reopen that page
            // rather than the first.
            TurnPage();
            string page = Look();

            Do("click MenuButton");
            Do("click SelectionButton");
            Do("click The Siege of Greywater");
            Assert.Equal(page, Look());

            Do("click MenuButton");
            Do("click SelectionButton");
            // No service is started, so the login prompt for chapter 2 comes up offline. Closing
            // it and clicking again opens the chapter, which makes the gate a prompt and not a
            // block.
            Do("click The Road North");
            Shows("DialogMessage: Login to your Paradox account (optional)");
            Do("click CloseButton");
            Do("click The Road North");
            // Two seconds let the chapter open before its first line is checked.
            Wait(2);
            Shows("The road north is long");
        }

        [Fact]
        public void PassageMarkupIsRenderedAndPagesTurnBothWays()
        {
            Start();
            Do("click StartButton");
            // At one frame per command the reveal is still running, so the cutout and the middle
            // flipper can be seen locked mid-reveal.
            ConsoleHost.framesPerCommand = 1;
            Do("click The Siege of Greywater");
            CutoutEffect reveal = Book.instance.contentOver.GetComponentInChildren<CutoutEffect>();
            Assert.False(reveal.IsRevealed);
            Assert.False(Book.instance.middleFlipper.interactable);
            // Back at 60 frames per command, the two-second wait lets the reveal finish and
            // unlocks the flipper.
            ConsoleHost.framesPerCommand = 60;
            Wait(2);
            Assert.True(reveal.IsRevealed);
            Assert.True(Book.instance.middleFlipper.interactable);
            string first = Look();
            // Twine set macros and HTML comments in the passage source must not reach the screen.
            Assert.DoesNotContain("(set:", first);
            Assert.DoesNotContain("<!--", first);

            TurnPage();
            Assert.True(Book.instance.GetComponent<AudioSource>().isPlaying);
            string second = Look();
            // One turn from the first page gives currentPage 2.
            Assert.Equal(2, GameController.instance.GetCheckPoint("chapter1").history.currentPage);
            // The second page shows a variable printed as 10 and markup turned into rich-text tags
            // for colour, size, font, italics and bold. Only the branch of a condition that holds
            // is shown.
            Assert.Contains("10 pieces of silver", second);
            Assert.Contains("<red>The banner of the enemy flies over the ridge.</color>", second);
            Assert.Contains("<size=20>A small voice", second);
            Assert.Contains("<font=\"Sans\">Someone", second);
            Assert.Contains("<i>The wind is cold.</i> <b>The gate still holds.</b>", second);
            Assert.Contains("The chest is heavy enough", second);
            Assert.DoesNotContain("almost empty", second);

            // Dragging BackSheet from left to right turns back. The page over then shows the first
            // page, and the page under holds the second.
            Do("drag BackSheet 10 600 1590 600");
            Wait(2);
            Assert.StartsWith("The rain had not stopped", Book.instance.contentOver.GetComponentInChildren<PassageTextHelper>().tmp.text);
            Assert.StartsWith("You count the coins", Book.instance.contentUnder.GetComponentInChildren<PassageTextHelper>().tmp.text);

            Do("click MenuButton");
            // The menu button fires the show trigger on the passage menu's animator.
            Assert.Equal("show", PassageMenuController.instance.GetComponent<Animator>().lastTrigger);
        }

        [Fact]
        public void ChoiceShowsPromptAndContinuesInItalics()
        {
            OpenChapter1();
            TurnPage();
            TurnPage();
            // The prompt stays hidden on the third page until the choice button is pressed.
            DoesNotShow("ChoicePrompt");
            Do("click ChoiceButton");
            Shows("ChoicePrompt: What will you do?");
            Shows("[Choice (Clone)] Stay behind the walls");
            Do("click Stay behind the walls");
            Wait(2);
            // The chosen option continues the text in italics, and its link is stored first in the
            // history as the passage named Walls.
            Shows("<i>Stay behind the walls</i>");
            Assert.Equal("Walls", GameController.instance.GetCheckPoint("chapter1").history.passageLinks[0].Name);
        }

        [Fact]
        public void DiceTestStopsThePageAndRollShowsTheOutcome()
        {
            // The duel page holds the dice test, and the text after it stays hidden until the
            // roll.
            ReadToTheDuel();
            Shows("He lowers his lance.");
            DoesNotShow("You unseat the champion");
            Do("click DiceButton");
            // Nine seconds cover the dice animation. Scene fixes the random seed at 7, so the roll
            // succeeds, only the success branch shows, and the dice text is gone.
            Wait(9);
            Shows("<i>Your Valour was successful!</i>");
            Shows("You unseat the champion");
            DoesNotShow("The champion unseats you");
            DoesNotShow("DiceText");
        }

        [Fact]
        public void StatPanelsOpenTheirViews()
        {
            ReadToTheDuel();
            // The retinue panel reports the gain made on the duel page.
            Shows("[PassageRetinue (Clone)] You gained 5 spearmen.");
            Do("click PassageRelation (Clone)");
            Shows("RelationName: Merlin");
            // Each number and the morale in the strength line are coloured with a rich-text colour
            // tag.
            Shows("Strength: You have <#4422CC>10</color> bowmen and <#4422CC>25</color> spearmen with <#4422CC>Good</color> morale");
            // Both toggles are opened, so each relation's status text is on screen.
            Do("click StatusToggle#1");
            Do("click StatusToggle#2");
            Shows("StatusText: Merlin trusts your word");
            Shows("StatusText: Vivian keeps her distance");
            Do("click BackButton");
            Do("click PassageDamage (Clone)");
            Shows("EntryText: Heard the herald at the gate");
            Do("click BackButton");

            // The skills button exists on the passage screen but stays hidden until the menu
            // opens.
            Shows("[SkillsButton] Skills (hidden)");
            Do("click MenuButton");
            Do("click SkillsButton");
            Shows("SkillName: 5 - Strength");
            Do("click BackButton");
            Do("click MenuButton");
            Do("click CharacterButton");
            Shows("Weapon: sword");
            Do("click Valour");
            Shows("TraitDescription: Courage before the enemy");
            Do("click BackButton");
            Do("click MenuButton");
            Do("click InventoryButton");
            // The inventory lists the gold variable with the 10 seen on the second page.
            Shows("InventoryItem (Clone): $gold: 10");
        }

        [Fact]
        public void VictoryEndsTheChapterAndOffersTheNext()
        {
            // The service is started so Events can read back the victory telemetry.
            StartService();
            ReadToTheDuel();
            // The roll and the charge choice lead to the page with the victory button.
            Roll();
            Choose("Charge the siege camp");
            TurnPage();
            Shows("the bells ring 7 times at noon and 5 times at dusk.");
            Do("click VictoryButton");
            Shows("EndTitle: Chapter 1 complete!");
            Shows("[NextChapterButton] Next chapter");
            Assert.Equal(StoryStatus.COMPLETED, GameController.instance.GetCheckPoint("chapter1").status);
            // The victory event carries the name of the passage it was reached from.
            Assert.Contains("{\"key\":\"passage_name\",\"value\":\"Gate\"}", Events("chapter_victory")[0]);

            // The next chapter still asks for a login. Back on the list, reopening the completed
            // chapter 1 first shows a warning.
            Do("click NextChapterButton");
            Shows("DialogMessage: Login to your Paradox account (optional)");
            Do("click CloseButton");
            Do("click BackButton");
            Do("click The Siege of Greywater");
            Shows("DialogTitle: Warning!");
        }

        [Fact]
        public void GameOverOffersARestartAfterConfirming()
        {
            ReadToTheDuel();
            Roll();
            // Falling back leads to the game-over page.
            Choose("Fall back");
            TurnPage();
            Do("click GameOverButton");
            Shows("EndTitle: Game Over");
            Do("click BackButton");
            // The reopened chapter comes back on the game-over page. A drag back and a turn
            // forward reach its button again.
            Do("click The Siege of Greywater");
            Wait(2);
            Do("drag BackSheet 10 600 1590 600");
            TurnPage();
            Do("click GameOverButton");
            // Restarting asks for confirmation. Once confirmed, the chapter starts from its first
            // page with no stored choices.
            Do("click RestartButton");
            Shows("DialogTitle: Warning!");
            Do("click ConfirmButton");
            Wait(2);
            Shows("The rain had not stopped");
            Assert.Empty(GameController.instance.GetCheckPoint("chapter1").history.passageLinks);
        }

        [Fact]
        public void ContinueAfterRestartReopensTheSamePlace()
        {
            OpenChapter1();
            TurnPage();
            string page = Look();
            // Continue appears after a restart and reopens the page that was kept.
            Restart();
            Shows("[ContinueButton] Continue");
            Do("click ContinueButton");
            Assert.Equal(page, Look());

            TurnPage();
            // The label must be followed directly by a newline, so the button text is exactly Make
            // a choice.
            Shows("[ChoiceButton] Make a choice" + System.Environment.NewLine);
            Restart();
            Do("click OptionsButton");
            // A font size of 0 set on the start screen's options applies when continuing, which
            // gives the passage text a size of 34.
            Do("slide FontSize 0");
            Do("click BackButton");
            Do("click ContinueButton");
            Wait(2);
            Shows("What will you do?");
            Assert.Equal(34f, Book.instance.GetComponentInChildren<PassageTextHelper>().tmp.fontSize);
        }
    }
}
