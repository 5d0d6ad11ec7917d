/*
 * Tests the stat controllers against the live story variables, GameController's checkpoint chain
 * and chapter reset, moving guest progress to an account at login, product ownership and the story
 * gate, and ViewController's back history. Most tests open chapter 1 or start the scene through
 * the Scene base first; the values they change in the variable table are the same ones the
 * controllers read back.
 */
using System.Collections;
using System.IO;
using System.Net.Http;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The stat controllers, GameController's checkpoints, StoreController's gate and owned books, the view history.</summary>
    public class ControllerTests : Scene
    {
        [Fact]
        public void StatControllersTakeOffTempValuesAndCountSighted()
        {
            // v is the chapter's live variable table: later writes to it change what the
            // controllers return.
            OpenChapter1();
            Hashtable v = StoryController.instance.GetCurrentVariables();

            SkillController skills = SkillController.instance;
            // Adding 2 temporarily reads 3, then removing that 2 reads 5 and records 2 as sighted.
            // Removing from an unknown skill does nothing, and that skill reads 0 sighted;
            // ResetTempSkill clears the sighted count.
            skills.AddTempSkill("$skill_strength", 2);
            Assert.Equal(3, skills.GetSkill("$skill_strength"));
            skills.RemoveTempSkill("$skill_strength", 2);
            skills.RemoveTempSkill("$skill_other", 2);
            Assert.Equal(5, skills.GetSkill("$skill_strength"));
            Assert.Equal(2, skills.GetSightedSkill("$skill_strength"));
            Assert.Equal(0, skills.GetSightedSkill("$skill_other"));
            skills.ResetTempSkill();
            Assert.Equal(0, skills.GetSightedSkill("$skill_strength"));

            TraitController.instance.AddTempTrait("$trait_lancelot", 1);
            Assert.Equal(2, TraitController.instance.GetTrait("$trait_lancelot"));

            RelationController relations = RelationController.instance;
            ((Hashtable)v["$relation_merlin"])["value"] = 14;
            Assert.Equal(10, relations.GetRelation("$relation_merlin"));
            ((Hashtable)v["$relation_merlin"])["value"] = 7;
            // From a value of 7, adding 6 temporarily reads 1, and removing 4 then reads 5 with 4
            // recorded as sighted.
            relations.AddTempRelation("$relation_merlin", 6);
            Assert.Equal(1, relations.GetRelation("$relation_merlin"));
            relations.RemoveTempRelation("$relation_merlin", 4);
            Assert.Equal(5, relations.GetRelation("$relation_merlin"));
            Assert.Equal(4, relations.GetSightedRelation("$relation_merlin"));
            // Unlike an unknown skill, an unknown relation throws.
            Assert.Throws<UnassignedReferenceException>(() => relations.RemoveTempRelation("$relation_nobody", 1));

            DamageController damage = DamageController.instance;
            // Health 4 plus 3 temporary damage reads 5 until $plane_max_hp is raised to 9, and
            // then reads the full 7, so the reading is capped by that variable. Removing 10
            // bottoms out at 0.
            v["$planehp_engine"] = 4;
            damage.AddTempDamage("$planehp_engine", 3);
            Assert.Equal(5, damage.GetHealth("$planehp_engine"));
            v["$plane_max_hp"] = 9;
            Assert.Equal(7, damage.GetHealth("$planehp_engine"));
            damage.RemoveTempDamage("$planehp_engine", 10);
            Assert.Equal(0, damage.GetHealth("$planehp_engine"));
            Assert.Equal("Tail", DamageController.GetPartName("rudder"));
        }

        [Fact]
        public void CheckpointsLinkChaptersAndResetLaterOnes()
        {
            OpenChapter1();
            GameController game = GameController.instance;
            // chapter1 and chapter2 form a chain with nothing after chapter2, and ferryman has no
            // big checkpoint before it.
            Assert.Equal("chapter1", game.GetPreviousBigCheckPoint("chapter2").story.Name);
            Assert.Equal("chapter2", game.GetNextBigCheckPoint("chapter1").story.Name);
            Assert.Null(game.GetNextBigCheckPoint("chapter2"));
            Assert.Null(game.GetPreviousBigCheckPoint("ferryman"));
            Assert.Equal("chapter2", game.GetLastBigCheckPoint().story.Name);
            Assert.Equal("chapter1", game.GetLastCheckPoint().story.Name);

            Do("click MenuButton");
            Do("click SelectionButton");
            Do("click The Road North");
            Do("click CloseButton");
            Do("click The Road North");
            // The new chapter starts with a copy of chapter1's variables: changing $gold here
            // leaves the chapter1 checkpoint at 10.
            Hashtable inherited = StoryController.instance.GetCurrentVariables();
            Assert.Equal(10f, inherited["$gold"]);
            inherited["$gold"] = 1;
            Assert.Equal(10f, game.GetCheckPoint("chapter1").variables["$gold"]);
            Assert.Equal(StoryStatus.READING, game.GetCheckPoint("chapter2").status);

            // Resetting to chapter 1 puts chapter2 back to AVAILABLE and chapter1 to READING, and
            // the state survives a Restart.
            game.ResetToChapter(1);
            Assert.Equal(StoryStatus.AVAILABLE, game.GetCheckPoint("chapter2").status);
            Assert.Equal(StoryStatus.READING, game.GetCheckPoint("chapter1").status);
            Restart();
            Assert.Equal(StoryStatus.AVAILABLE, GameController.instance.GetCheckPoint("chapter2").status);
        }

        [Fact]
        public void GuestProgressMovesToTheAccountAtLogIn()
        {
            StartService();
            CreateAccount("ann@example.org", "secret1");
            OpenChapter1();
            // The save file name carries the account id: 1234 for the guest, and 1000 after
            // logging in, when the guest file is moved over.
            Assert.True(File.Exists(data + "/game_1234_80.dat"));
            Do("click MenuButton");
            Do("click SelectionButton");
            Do("click The Road North");
            // Confirming the dialog that The Road North raises leads to the login form filled in
            // below.
            Do("click ConfirmButton");
            Do("type Email ann@example.org");
            Do("type Password secret1");
            Do("click LoginButton");
            Assert.False(File.Exists(data + "/game_1234_80.dat"));
            Assert.True(File.Exists(data + "/game_1000_80.dat"));
            Assert.Equal(StoryStatus.READING, GameController.instance.GetCheckPoint("chapter1").status);
            Shows("[ContinueButton] Continue");
        }

        [Fact]
        public void AccountProductsUnlockBooksAndLoggedInPlayersPassTheGate()
        {
            StartService();
            CreateAccount("ann@example.org", "secret1");
            // The service's admin endpoint grants the product to the account before the game
            // starts.
            using (HttpClient client = new HttpClient())
                client.PostAsync("http://127.0.0.1:" + service.Port + "/admin/products", new StringContent("{\"email\":\"ann@example.org\",\"product\":\"CKCK02BSK0000001\"}")).Wait();
            Start();
            // Ownership appears only after login, and this product unlocks blackadderbook1 but not
            // blackadderbook2.
            Assert.False(StoreController.instance.OwnsEpub("blackadderbook1"));
            LogIn("ann@example.org", "secret1");
            Assert.True(PopsInventory.instance.OwnsProduct("CKCK02BSK0000001"));
            Assert.True(StoreController.instance.OwnsEpub("blackadderbook1"));
            Assert.False(StoreController.instance.OwnsEpub("blackadderbook2"));
            Assert.Single(Events("got_ebook_from_pops"));
            Do("click StoreButton");
            Shows("[StoryItem (Clone)] The Lantern Keeper {Cover}");
            Do("click BackButton");

            // Logged in, the player opens The Road North without any dialog and reads its text
            // directly.
            Do("click StartButton");
            Do("click The Road North");
            DoesNotShow("DialogTitle");
            Shows("The road north is long");
        }

        [Fact]
        public void ViewHistoryGoesBackAndStartsAfreshAtTheRoot()
        {
            Start();
            ViewController views = ViewController.instance;
            // Changing to the view already shown adds nothing, so the previous view is still
            // viewTales. Back from the root view stays at the root.
            views.ChangeView(views.viewTales);
            views.ChangeView(views.viewOptions);
            views.ChangeView(views.viewOptions);
            Assert.Equal(views.viewTales, views.GetPreviousView());
            views.OnBack();
            Assert.True(views.IsInView(views.viewTales));
            views.OnBack();
            Assert.True(views.IsInView(views.viewMenuStart));
            views.OnBack();
            Assert.True(views.IsInView(views.viewMenuStart));

            // Returning to the root view clears the history, so asking for a previous view throws.
            views.ChangeView(views.viewTales);
            views.ChangeView(views.viewMenuStart);
            Assert.Throws<System.ArgumentOutOfRangeException>(() => views.GetPreviousView());

            // SetBackView decides where the next OnBack goes, even to the view that is already
            // showing.
            views.ChangeView(views.viewLogin);
            views.SetBackView(views.viewLogin);
            views.OnBack();
            Assert.True(views.IsInView(views.viewLogin));
            views.SetBackView(views.viewOptions);
            views.OnBack();
            Assert.True(views.IsInView(views.viewOptions));
        }
    }
}
