using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Jobs 1 (saved session), 2, 3, 4, 16, 17 and 18, against the account service stand-in.</summary>
    public class AccountTests : Scene
    {
        [Fact]
        public void SavedSessionLogsInAtStartAndStillEntersWhenThatFails()
        {
            // The first login records one "login" event, and Restart logs in again from the saved
            // session without any typing, so the count reaches two.
            StartService();
            CreateAccount("ann@example.org", "secret1");
            Start();
            LogIn("ann@example.org", "secret1");

            Assert.Single(Events("login"));
            Restart();
            Assert.Equal(2, Events("login").Count);
            Shows("[StartButton] Start");

            // The running service is replaced by a fresh instance. The test expects the automatic
            // login at the next restart to fail with one start_auto_login_fail event, while the
            // start screen still appears.
            service.Dispose();
            StartService();
            Restart();
            Assert.Single(Events("start_auto_login_fail"));
            Shows("[StartButton] Start");

            // The scene is rebuilt by hand instead of Restart, so autoLogin can be cleared on the
            // new AppStart after Build and before Wait(1) lets any frames run; the player then
            // stays logged out.
            Engine.ResetScene();
            GameStart.Build("http://127.0.0.1:" + service.Port + "/{0}/");
            UnityEngine.Object.FindObjectsOfType<AppStart>()[0].autoLogin = false;
            Wait(1);
            Shows("[StartButton] Start");
            Assert.False(Pops.instance.IsLoggedIn());
        }

        [Fact]
        public void LogInShowsErrorsSavesTheSessionAndGoesBack()
        {
            StartService();
            CreateAccount("ann@example.org", "secret1");
            Start();
            LogIn("ann@example.org", "wrong!");
            // A rejected password leaves the player on the login view, with an error line made of
            // a status, a code and a message joined by " : ".
            Shows("LoginError: Failure : invalid-credentials : Wrong email or password");
            Assert.False(Pops.instance.IsLoggedIn());

            // The sandbox toggle rewrites the static login route, and a newly added Pops keeps
            // that route rather than resetting it. The toggle is switched back so later requests
            // in this test use the normal route.
            Do("toggle SandboxToggle on");
            Assert.Contains("/api/sandbox/accounts/sessions/", Pops.routes[Route.LOGIN]);
            new GameObject("Pops").AddComponent<Pops>();
            Assert.Contains("/api/sandbox/accounts/sessions/", Pops.routes[Route.LOGIN]);
            Do("toggle SandboxToggle off");

            Do("type Password secret1");
            Do("click LoginButton");
            Assert.True(Pops.instance.IsLoggedIn());
            // A successful login writes session3.dat to the data folder and remembers the email in
            // PlayerPrefs.
            Assert.True(File.Exists(data + "/session3.dat"));
            Assert.Equal("ann@example.org", PlayerPrefs.GetString("email"));
            Shows("[StartButton] Start");

            // Pressing Log in while already logged in shows the account's email instead of the
            // form, and Back returns to the start menu.
            Do("click LoginButton");
            Shows("Email = \"ann@example.org\"");
            Do("click BackButton");
            Shows("[StartButton] Start");
        }

        [Fact]
        public void LogInWithoutTheServiceOffersToGoOnOffline()
        {
            Start();
            LogIn("ann@example.org", "secret1");
            Shows("DialogTitle: Offline");
            // Escape dismisses the Offline dialog and returns to the login view. The trailing
            // newline makes the match end right after the button label.
            Do("key Escape");
            Shows("[LoginButton] Log in" + Environment.NewLine);
            Do("type Password secret2");
            Do("click LoginButton");
            // Confirming the Offline dialog goes on to the start menu without a login.
            Do("click ConfirmButton");
            Shows("[StartButton] Start");
            Assert.False(Pops.instance.IsLoggedIn());
        }

        [Fact]
        public void RegisterValidatesEachFieldThenLogsIn()
        {
            StartService();
            Start();
            Do("click LoginButton");
            Do("click RegisterButton");
            // Each row holds one action and the error expected when Create is pressed after it; an
            // empty string means the row only fills a field. The year index is computed from
            // today's date, so the row gives the same result in any year.
            string[,] steps =
            {
                { "click CreateButton", "Email is invalid." },
                { "type RegisterEmail bob@example.org", "" },
                { "type RegisterPassword password", "Password is invalid." },
                { "type RegisterPassword secret2", "" },
                { "type ConfirmPassword secret3", "Password doesn't match." },
                { "type ConfirmPassword secret2", "Please select a country." },
                { "choose Country 4", "Please select a language." },
                { "choose Language 1", "Please select year." },
                { "choose Year " + (DateTime.Today.Year - 1901), "Birth date is invalid." },
                { "choose Year 90", "" },
                { "choose Month 3", "" },
                { "choose Day 30", "Birth date is invalid." },
            };
            for (int i = 0; i < steps.GetLength(0); i++)
            {
                Do(steps[i, 0]);
                if (steps[i, 1].Length == 0)
                    continue;
                Do("click CreateButton");
                Shows("RegisterError: " + steps[i, 1]);
            }

            // Going back and opening Register again shows the first error once more, since the
            // form is no longer valid from the earlier rows.
            Do("click BackButton");
            Do("click RegisterButton");
            Do("click CreateButton");
            Shows("RegisterError: Email is invalid.");
            Do("type RegisterEmail bob@example.org");
            Do("type RegisterPassword secret2");
            Do("type ConfirmPassword secret2");
            Do("choose Country 4");
            Do("choose Language 1");
            Do("choose Year 90");
            // With month 0 and no day chosen, the form passes and the account is created and
            // logged in.
            Do("choose Month 0");
            Do("click CreateButton");
            Shows("[StartButton] Start");
            Assert.True(Pops.instance.IsLoggedIn());
            Assert.Single(Events("create_account"));
        }

        [Fact]
        public void ResetPasswordReportsAndReturnsToLogIn()
        {
            StartService();
            CreateAccount("ann@example.org", "secret1");
            Start();
            Do("click LoginButton");
            Do("click ForgotButton");
            // Typing an empty string succeeds and leaves the reset email field focused, with the
            // Send button showing.
            Assert.Equal("ok", ConsoleHost.Type("ResetEmail", ""));
            Assert.True(ViewController.instance.viewResetPassword.GetComponent<ViewResetPassword>().email.isFocused);
            Shows("[SendButton] Send reset email" + Environment.NewLine);

            // The typed address alone is enough to bring up the Email Sent dialog; Confirm returns
            // to the login view.
            Do("type ResetEmail ann@example.org");
            Shows("DialogTitle: Email Sent");
            Do("click ConfirmButton");
            Shows("[LoginButton] Log in");

            Do("click ForgotButton");
            Do("type ResetEmail nobody@example.org");
            // An address the service does not know gives the Oooops dialog, and Close also returns
            // to login.
            Shows("DialogTitle: Oooops");
            Do("click CloseButton");
            Shows("[LoginButton] Log in");
        }

        [Fact]
        public void NewsFeedCyclesTitlesAndOpensTheCurrentOne()
        {
            StartService();
            Start();
            // After five seconds the feed shows its first title, and clicking it prints an open
            // URL command built on this service's port. Four seconds later the next title is
            // shown.
            Wait(5);
            Shows("[NewsButton] The Road North is open");
            Assert.Contains("open URL http://127.0.0.1:" + service.Port + "/news/road-north", Printed("click NewsButton"));
            Wait(4);
            Shows("[NewsButton] A new tale: The Ferryman");
            // Each click on NewsToggle flips the Animator trigger between down and up.
            Do("click NewsToggle");
            Assert.Equal("down", NewsFeed().lastTrigger);
            Do("click NewsToggle");
            Assert.Equal("up", NewsFeed().lastTrigger);

            // Disabled and enabled again, the feed rotates once every five seconds.
            NewsFeedController feed = NewsFeed().GetComponent<NewsFeedController>();
            // Both looks fall within one five-second period after the feed is enabled again, so
            // the title must not change between them.
            feed.enabled = false;
            feed.enabled = true;
            Wait(0.1f);
            string shown = Look();
            Wait(4.5f);
            Assert.Equal(shown, Look());
        }

        [Fact]
        public void NewsFeedIsOfflineWithoutTheService()
        {
            Start();
            // Six seconds is longer than the first five-second rotation, so by then the feed has
            // tried the missing service and shows its offline text.
            Wait(6);
            Shows("[NewsButton] News Feed Offline");
        }

        /// <summary>
        /// Gets the Animator on the object that carries the NewsFeedController under the start menu
        /// view.
        /// </summary>
        static Animator NewsFeed()
        {
            return ViewController.instance.viewMenuStart.GetComponentInChildren<NewsFeedController>().GetComponent<Animator>();
        }

        [Fact]
        public void TelemetryEventsReachTheServiceWithMetadata()
        {
            StartService();
            Start();
            // The first start_game event carries a cold load type, account id 1234, the install id
            // as user id and version 1.0 in its JSON.
            string start = Events("start_game")[0];
            Assert.Contains("{\"key\":\"loadtype\",\"value\":\"cold\"}", start);
            Assert.Contains("\"paradox_account_id\":\"1234\"", start);
            Assert.Contains("\"user_id\":\"" + GameController.instance.GetInstallId() + "\"", start);
            Assert.Contains("\"application_version\":\"1.0\"", start);
            // A fresh install that has never logged in reports this exactly once.
            Assert.Single(Events("start_has_never_logged_in"));
            Do("click OptionsButton");
            Do("click BackButton");
            Do("click StartButton");
            Do("click The Siege of Greywater");
            // The first settings event is read after opening a tale, and it holds the Serif font
            // family among its key/value pairs.
            Assert.Contains("{\"key\":\"font_family\",\"value\":\"Serif\"}", Events("settings")[0]);
        }

        [Fact]
        public void AccountCallsReachTheServiceAndTheEbookDownloads()
        {
            // The bundled epub bytes are copied under an .epub name into a folder that the service
            // is started with.
            string epubs = Path.Combine(data, "served");
            Directory.CreateDirectory(epubs);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources/Epubs/blackadderbook1.bytes"), Path.Combine(epubs, "blackadderbook1.epub"));
            StartService(epubs);
            CreateAccount("ann@example.org", "secret1");
            Start();
            // These calls go straight to Pops; Wait(1) lets their requests finish before the login
            // state is checked.
            Pops.instance.LoadProducts();
            Pops.instance.SessionAuth();
            Pops.instance.Login("ann@example.org", "secret1");
            Wait(1);
            Assert.True(Pops.instance.IsLoggedIn());
            // Logging in through the view writes ownership.dat, which holds the account's user id
            // 1000.
            LogIn("ann@example.org", "secret1");
            Assert.True(File.Exists(data + "/ownership.dat"));
            Assert.Equal("userId=1000", File.ReadAllText(data + "/ownership.dat").Trim());

            // The four replies can arrive in any order, so each is looked up with Contains instead
            // of by position.
            ArrayList replies = new ArrayList();
            Pops.instance.LoadProducts(r => replies.Add(r.GetField("products").ToString()));
            Pops.instance.LoadOffers(r => replies.Add(r.GetField("offers").list[0].GetField("name").str));
            Pops.instance.OrderGratisOffer(1, r => replies.Add(r.GetField("order").GetField("offer").ToString()));
            Pops.instance.StorageWrite("chapter", "2", r => replies.Add(r.GetField("result").str));
            Wait(1);
            Assert.Equal(4, replies.Count);
            foreach (string reply in new[] { "[]", "Welcome gift", "1", "Success" })
                Assert.Contains(reply, replies.ToArray());

            string title = null;
            bool failed = false;
            // The callback overloads report the title from the epub metadata, or call the failure
            // action for a missing file. The two calls without callbacks run as well, and Wait(1)
            // lets all four coroutines finish.
            Pops.instance.StartCoroutine(Pops.instance.LoadEpub("blackadderbook1.epub", reader => title = reader.metadata.title, () => failed = true));
            Pops.instance.StartCoroutine(Pops.instance.LoadEpub("missing.epub", reader => { }, () => failed = true));
            Pops.instance.StartCoroutine(Pops.instance.LoadEpub("blackadderbook1.epub"));
            Pops.instance.StartCoroutine(Pops.instance.LoadEpub("missing.epub"));
            Wait(1);
            Assert.Equal("The Lantern Keeper", title);
            Assert.True(failed);
        }
    }
}
