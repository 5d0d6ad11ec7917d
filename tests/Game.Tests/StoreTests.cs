/*
 * Checks tales and the e-book store offline: a tale read to its end, and a locked book that opens
 * only after a purchase completed through the billing test hook. It also checks that a stale book
 * file left on disk still lists the book as locked, and that chapter 2 stays open for a registered
 * account after its session file is removed.
 */
using System;
using System.IO;
using Prime31;
using Xunit;

namespace Game.Tests
{
    /// <summary>Jobs 13 and 14: tales and the e-book store; and the chapter-2 gate after a restart.</summary>
    public class StoreTests : Scene
    {
        [Fact]
        public void TaleIsListedAndRead()
        {
            Start();
            Do("click TalesButton");
            // A tale shows a cover and no lock, so it opens without being bought.
            Shows("[StoryItem (Clone)] The Ferryman {Cover}");
            Do("click The Ferryman");
            Shows("An old ferryman waits");
            Choose("Pay the ferryman");
            TurnPage();
            Do("click VictoryButton");
            Shows("EndTitle: Chapter 1 complete!");
            // Completing the tale marks its own checkpoint, ferryman, as COMPLETED.
            Assert.Equal(StoryStatus.COMPLETED, GameController.instance.GetCheckPoint("ferryman").status);

            // The completed tale reopens on its choice page, and its character screen can still be
            // opened.
            Do("click BackButton");
            Do("click The Ferryman");
            Wait(2);
            Shows("[ChoiceButton] Make a choice" + Environment.NewLine);
            Do("click MenuButton");
            Do("click CharacterButton");
            Shows("[BackButton] Back");
        }

        [Fact]
        public void BookStaysLockedUntilBoughtThenReadsToItsEnd()
        {
            Start();
            Do("click StoreButton");
            Shows("[StoryItem (Clone)] The Lantern Keeper {Cover, Lock}");
            Do("click The Lantern Keeper");
            // Restoring with nothing bought leaves the lock in place and the book unowned.
            Do("click RestoreButton");
            Shows("[StoryItem (Clone)] The Lantern Keeper {Cover, Lock}");
            Assert.False(StoreController.instance.OwnsEpub("blackadderbook1"));

            // The completed purchase removes the lock within a second.
            GoogleIABManager.CompletePurchaseForTest("blackadderbook1");
            Wait(1);
            Shows("[StoryItem (Clone)] The Lantern Keeper {Cover}");
            Do("click The Lantern Keeper");
            // The first page opens on the title in the enlarged heading font, and the next page is
            // already laid out under it.
            Assert.StartsWith("<size=+24><font=\"GarogierSDF\">The Dark Light", Book.instance.contentOver.GetComponentInChildren<PassageTextHelper>().tmp.text);
            Assert.NotNull(Book.instance.contentUnder.GetComponentInChildren<PassageTextHelper>());
            Shows("[PassagePhoto (Clone)]");
            // Turning stops as soon as the victory button shows, and never goes past 12 turns.
            for (int turns = 0; turns < 12 && !Look().Contains("[VictoryButton] Victory" + Environment.NewLine); turns++)
                TurnPage();
            Shows("two cups.");
            Do("click VictoryButton");
            Shows("EndTitle: Chapter 0 complete!");
        }

        [Fact]
        public void AnOlderLongerEbookFileIsWrittenAfresh()
        {
            Directory.CreateDirectory(data);
            // A 200000-byte file of zeros under the book's file name must still leave the book
            // listed as locked.
            File.WriteAllBytes(Path.Combine(data, "Epubblackadderbook1.epub"), new byte[200000]);
            Start();
            Do("click StoreButton");
            Shows("[StoryItem (Clone)] The Lantern Keeper {Cover, Lock}");
        }

        [Fact]
        public void ChapterTwoStaysOpenAfterARestartOnceRegistered()
        {
            StartService();
            CreateAccount("ann@example.org", "secret1");
            Start();
            LogIn("ann@example.org", "secret1");
            Do("click StoreButton");
            Do("click RestoreButton");

            // With the session file gone the user is logged out on restart, yet chapter 2 opens
            // with no login dialog.
            File.Delete(Path.Combine(data, "session3.dat"));
            Restart();
            Assert.False(Pops.instance.IsLoggedIn());
            Do("click StartButton");
            Do("click The Road North");
            DoesNotShow("DialogTitle");
            Shows("The road north is long");
        }
    }
}
