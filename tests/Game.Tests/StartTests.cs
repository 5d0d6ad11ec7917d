using Xunit;

namespace Game.Tests
{
    public class StartTests : Scene
    {
        [Fact]
        public void NewUserSeesStartMenuWithTitleMusic()
        {
            Start();
            Shows("[StartButton] Start");
            DoesNotShow("ContinueButton");
            DoesNotShow("ChaptersButton");
            Assert.True(SoundController.instance.music.isPlaying);
            Assert.Equal("01_Main_Title", SoundController.instance.music.clip.name);
        }
    }
}
