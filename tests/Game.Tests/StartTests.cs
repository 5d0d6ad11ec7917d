/*
 * Checks the start screen, the menu's navigation and the options, each on a fresh data folder with
 * no account service, so the server address points at a closed loopback port. The navigation test
 * checks that Escape acts as a back step at every level, down to the quit dialog. The options test
 * sets every control inside a chapter, then restarts and reads the values back from the start
 * screen.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Jobs 1 (new user), 5 and 15: the start, the menu's navigation and the options.</summary>
    public class StartTests : Scene
    {
        [Fact]
        public void NewUserSeesStartMenuWithTitleMusic()
        {
            Start();
            Shows("[StartButton] Start");
            // A new user has no progress yet, so neither Continue nor the chapter list is offered,
            // and chapter 2 is AVAILABLE.
            DoesNotShow("ContinueButton");
            DoesNotShow("ChaptersButton");
            DoesNotShow("LoadingText");
            Assert.True(SoundController.instance.music.isPlaying);
            Assert.Equal("01_Main_Title", SoundController.instance.music.clip.name);
            Assert.Equal(StoryStatus.AVAILABLE, GameController.instance.GetCheckPoint("chapter2").status);

            // The loading screen shown again while it fades out stays shown.
            LoadingScreenController.instance.Show();
            LoadingScreenController.instance.Hide();
            LoadingScreenController.instance.Show("Loading tales ...");
            // One second later the text from the second Show is on screen.
            Wait(1);
            Shows("LoadingText: Loading tales ...");
        }

        [Fact]
        public void MenuNavigationGoesBackThroughTheHistoryAndEscapeQuits()
        {
            Start();
            Do("click TalesButton");
            Shows("The Ferryman");
            Do("click BackButton");
            Do("click StoreButton");
            Shows("The Lantern Keeper");
            // Escape leaves the store just as Back would.
            Do("key Escape");
            Do("click LoginButton");
            Do("click BackButton");
            Do("click OptionsButton");
            Do("click BackButton");

            Do("click StartButton");
            Do("click The Siege of Greywater");
            Do("click MenuButton");
            Do("click SkillsButton");
            Shows("SkillName: 5 - Strength");
            Do("click BackButton");
            Shows("The rain had not stopped");
            // From the passage, Escape returns to the chapter list. There it also closes the login
            // dialog for chapter 2 and leaves the list in place.
            Do("key Escape");
            Do("click The Road North");
            Shows("DialogTitle: Paradox");
            Do("key Escape");
            DoesNotShow("DialogTitle");
            Shows("[StoryItem (Clone)] The Road North");
            Do("key Escape");

            // Continue now appears because chapter 1 was opened. The next Escape asks to quit,
            // another closes that dialog, and a third Escape followed by confirming sets the quit
            // flag.
            Shows("[ContinueButton] Continue");
            Do("key Escape");
            Shows("DialogTitle: Quit Game");
            Do("key Escape");
            DoesNotShow("DialogTitle");
            Do("key Escape");
            Do("click ConfirmButton");
            Assert.True(Engine.quitRequested);
        }

        [Fact]
        public void OptionsTakeEffectAndAreKept()
        {
            OpenChapter1();
            Do("click MenuButton");
            Do("click PassageOptionsButton");
            // A font slider of 0.2 gives a size of 39, and choice 1 picks the Sans font. Music
            // plays at 0.2, matching the master volume of 0.5 times the music volume of 0.4.
            Do("slide FontSize 0.2");
            Do("choose FontFamily 1");
            Do("slide MasterVolume 0.5");
            Do("slide MusicVolume 0.4");
            Do("slide EffectVolume 0.1");
            Do("slide Quality 1");
            Assert.Equal(39f, FontController.instance.fontSize);
            Assert.Equal("SansSDF", FontController.instance.font.name);
            Assert.Equal(0.2f, SoundController.instance.music.volume, 3);
            Assert.Equal(1, QualitySettings.GetQualityLevel());

            // Each link button prints an open URL command to the console, which Printed captures.
            foreach (string link in new[] { "Support", "Facebook", "Twitter", "Forum", "Google" })
                Assert.StartsWith("open URL http", Printed("click " + link + "Button"));

            Do("click BackButton");
            Shows("The rain had not stopped");

            // After a restart the start screen's options show every value set before.
            Restart();
            Do("click OptionsButton");
            string options = Look();
            foreach (string shown in new[] { "FontSize = 0.2", "FontFamily <Sans>", "MasterVolume = 0.5", "MusicVolume = 0.4", "EffectVolume = 0.1", "Quality = 1" })
                Assert.Contains(shown, options);
            Do("click BackButton");
            Shows("[ContinueButton] Continue");
        }
    }
}
