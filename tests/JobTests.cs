using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// One test for each job of ../shared/jobs.md, run through the built Dolores.exe and the stand-in
/// host. Screen fields: [0] title, [1] portrait, [2] message, [3] to [6] stats, [7] to [13] the
/// labels of actions 0 to 6.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Reads the save as it stands on disk, so callers first wait for a screen that shows the
    /// change they expect to find saved.
    /// </summary>
    private static Dictionary<string, object> ReadSave(App app)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(app.SavePath));
    }

    [Fact]
    public void SelfTestExitsZero()
    {
        // No host is started here; only the exit code of the self-test run is checked.
        using (var app = new App(host: false, args: "--self-test")) Assert.Equal(0, app.Exit());
    }

    [Fact]
    public void StartRegistersFromManifestAndShowsTerrarium()
    {
        using (var app = new App())
        {
            string[] screen = app.Screen(0);
            // The host answers set_view with unauthorized until a token exists, so a screen
            // implies registration already happened; Single also checks that it happened only
            // once.
            var register = app.Sent("register").Single();
            Assert.Equal(new object[] { "dolores", "Dolores", "1.0.0" }, new[] { register["slug"], register["name"], register["version"] });
            var unread = app.Sent("set_int").First();
            Assert.Equal(new object[] { 0, 0 }, new[] { unread["slot"], unread["value"] });
            // Fourteen fields: title, portrait, message, four stats and seven action labels.
            Assert.Equal(14, screen.Length);
            Assert.Equal(new[] { "Hatchling | Shy | Bond 0%", "11", "Waiting for the GTA clock." }, screen.Take(3));
            Assert.Equal(new[] { "Feed", "Play", "Clean", "Minigames", "Upgrades", "Journal", "Messages" }, screen.Skip(7));
            Assert.True(File.Exists(app.SavePath));
        }
    }

    [Fact]
    public void HostWithoutLayoutGetsNoticeAndExitCodeTwo()
    {
        using (var app = new App(layout: false))
        {
            // The host reports no layout support, and the program is expected to exit on its own
            // with code 2 after sending two set_text notices.
            Assert.Equal(2, app.Exit());
            var texts = app.Sent("set_text").Select(request => (string)request["value"]).ToArray();
            Assert.Equal("Layout unavailable", texts[0]);
            Assert.StartsWith("Requires ", texts[1]);
        }
    }

    [Fact]
    public void UnauthorizedReplyEndsWithExitCodeZero()
    {
        using (var app = new App())
        {
            app.Screen(0);
            // Clearing the token makes the program's next request unauthorized, which should end
            // it with code 0.
            app.Host.Revoke();
            Assert.Equal(0, app.Exit());
        }
    }

    [Fact]
    public void ReconnectsWhenHostComesBackAndKeepsThePet()
    {
        using (var app = new App(host: false))
        {
            // The program starts with nothing listening on the port; the pause gives it time to
            // find no host before one appears.
            Thread.Sleep(1000);
            app.StartHost();
            app.Host.Open();
            // A feed adds 32, and the fresh pet's 72 becomes 100, the cap, rather than 104.
            app.Tap(0, 0, screen => screen[4] == "100");
            app.Host.Stop();
            app.StartHost();
            Assert.Equal("100", app.Screen(0)[4]);
            // Each PhoneHost keeps its own Received list, so this counts only the registration
            // with the second host, which starts without a token.
            Assert.Single(app.Sent("register"));
        }
    }

    [Fact]
    public void SaveIsRepairedAndRewrittenAfterEachChange()
    {
        // Lives 0 and the null lists are expected to be repaired when the first change is saved.
        using (var app = new App(new { Fullness = 50, Bond = 20, Lives = 0, Messages = (object)null, Journal = (object)null }))
        {
            app.Screen(0, screen => screen[0] == "Hatchling | Curious | Bond 20%" && screen[4] == "50");
            // Fullness 50 plus one feed of 32 gives 82.
            app.Tap(0, 0, screen => screen[4] == "82");
            var save = ReadSave(app);
            Assert.Equal(82, Convert.ToDouble(save["Fullness"]));
            Assert.Equal(1, save["Lives"]);
            Assert.NotNull(save["Messages"]);
            Assert.NotNull(save["Journal"]);
            Assert.False(File.Exists(app.SavePath + ".tmp"));
        }
    }

    /// <summary>
    /// Malformed JSON, a Fullness of 150, and a LastPlay of 2 beside an Updated of 1 should each be
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"Fullness\":150,\"Updated\":1}")]
    [InlineData("{\"Fullness\":50,\"Updated\":1,\"LastPlay\":2}")]
    public void SaveThatFailsLoadGivesFreshPet(string save)
    {
        using (var app = new App(save))
        {
            string[] screen = app.Screen(0);
            // A rejected save leaves the fresh defaults: 72 at stat [4] and 84 at stat [6].
            Assert.Equal(new[] { "72", "84" }, new[] { screen[4], screen[6] });
        }
    }

    [Fact]
    public void ClockFileAgesThePet()
    {
        using (var app = new App(new { ClockSession = 1, ClockSeconds = 0, LifeHours = 23.5 }))
        {
            string[] screen = app.Screen(0);
            Assert.NotEqual("Waiting for the GTA clock.", screen[2]);
            // Session 1 matches ClockSession, so the clock moves from 0 to 3600 seconds, one hour;
            // with LifeHours at 23.5 that should turn the hatchling into a juvenile, drop 72 to 62
            // and 84 to 79, and change the portrait from 11 to 12.
            app.Clock("1 3600");
            screen = app.Screen(0, texts => texts[4] == "62");
            Assert.Equal(new[] { "Juvenile | Shy | Bond 0%", "12" }, screen.Take(2));
            Assert.Equal("79", screen[6]);
        }
    }

    [Fact]
    public void LowFullnessPostsOneMessageAndSendsUnreadCount()
    {
        using (var app = new App(new { Fullness = 12, ClockSession = 1 }))
        {
            app.Screen(0);
            // Fullness 12 after 1000 seconds should post a single message, raising the unread
            // count to 1.
            app.Clock("1 1000");
            app.Unread(1);
            // Action 6 opens the messages page, 5, titled with position, total and subject.
            Assert.Equal("1/1 Low fullness", app.Tap(6, 5)[0]);
        }
    }

    [Fact]
    public void FeedPlayAndCleanAnswerForFiveSeconds()
    {
        using (var app = new App(new { Fullness = 30 }))
        {
            Assert.Equal("1", app.Screen(0)[1]);
            Func<string, Func<string[], bool>> says = message => screen => screen[2] == message;
            // Each feed adds 32: 30 becomes 62, then 94, and a third tap gets the full answer
            // instead of food.
            Assert.Equal("62", app.Tap(0, 0, says("Dinner disappeared in one gulp."))[4]);
            app.Tap(0, 0, screen => screen[4] == "94");
            app.Tap(0, 0, says("Dolores is still full."));
            Assert.Equal("Hatchling | Shy | Bond 5%", app.Tap(1, 0, says("Dolores explored the hide."))[0]);
            app.Tap(1, 0, says("Dolores is taking a short break."));
            Assert.Equal("100", app.Tap(2, 0, says("Fresh bedding. Happy snake."))[6]);
            app.Tap(2, 0, says("The terrarium is already clean."));
            // Once the replies expire the waiting text returns; the twenty-second wait in Screen
            // covers the five seconds.
            app.Screen(0, says("Waiting for the GTA clock."));
        }
    }

    [Fact]
    public void ScentTrailRunsThreeRoundsThenRewardsAndCoolsDown()
    {
        var hides = new[] { "Scent by the water dish.", "Scent under the basking lamp.", "Scent beside the cork log." };
        using (var app = new App())
        {
            app.Screen(0);
            Assert.Equal("Minigames", app.Tap(3, 1)[0]);
            string[] screen = app.Tap(0, 2);
            foreach (string round in new[] { "33", "67" })
                screen = app.Tap(Array.IndexOf(hides, screen[2]), 2, texts => texts[4] == round);
            screen = app.Tap(Array.IndexOf(hides, screen[2]), 4);
            Assert.Equal("3/3 correct. +1 supplies. Bond +8%.", screen[2]);
            // Reopening Minigames right after a game is expected to show the cooldown.
            Assert.StartsWith("Next game in ", app.Tap(3, 1)[2]);
            Assert.Equal(3, ReadSave(app)["BestTrail"]);
        }
    }

    [Fact]
    public void WorkshopBuysBeddingWithSupplies()
    {
        using (var app = new App(new { Supplies = 5 }))
        {
            app.Screen(0);
            string[] screen = app.Tap(4, 6);
            Assert.Equal(new[] { "Fresh Bedding | 5 supplies", "8" }, screen.Take(2));
            Assert.Equal("Buy 4", screen[10]);
            // Buying takes 4 of the 5 supplies, leaving 1.
            screen = app.Tap(3, 6, texts => texts[10] == "Installed");
            Assert.Equal(new[] { "Fresh Bedding | 1 supplies", "8", "Installed. Habitat drains 20% slower." }, screen.Take(3));
            Assert.Equal("8", app.Tap(4, 0)[1]);
        }
    }

    [Fact]
    public void InboxPagesMarksReadAndGoesBackToLobby()
    {
        var messages = new[] { new { Subject = "Low habitat", Body = "one", Read = false }, new { Subject = "Low fullness", Body = "two", Read = false } };
        using (var app = new App(new { Messages = messages }))
        {
            app.Screen(0);
            app.Unread(2);
            // Both seeded messages start unread, so the count is 2 before the inbox is opened.
            Assert.Equal("1/2 Low habitat", app.Tap(6, 5)[0]);
            Assert.Equal("two", app.Tap(1, 5, screen => screen[0] == "2/2 Low fullness")[2]);
            app.Tap(0, 5, screen => screen[0] == "1/2 Low habitat");
            // Action 2 is queued without waiting for a screen, since only the unread count
            // dropping to 1 is checked next.
            app.Host.Tap(2);
            app.Unread(1);
            Assert.Equal("Minigames", app.Tap(3, 1)[0]);
        }
    }

    [Fact]
    public void JournalShowsEntriesNewestFirstAndBestScores()
    {
        using (var app = new App(new { Journal = new[] { "newest", "older" }, BestTrail = 2 }))
        {
            app.Screen(0);
            string[] screen = app.Tap(5, 7);
            Assert.Equal(new[] { "Journal | Hatchling 1", "none", "newest" }, screen.Take(3));
            // BestTrail 2 of three rounds shows as 67 at stat [4]; label [12] belongs to action 5.
            Assert.Equal(new[] { "67", "Terrarium" }, new[] { screen[4], screen[12] });
            app.Tap(1, 7, texts => texts[2] == "older");
            app.Tap(0, 7, texts => texts[2] == "newest");
            app.Tap(3, 0);
        }
    }

    [Fact]
    public void DeadPetShowsMemorialAndRestartsAfterConfirmation()
    {
        // Fullness 0 with a HungerDebt of 5 and two hours passing should end the pet's life.
        using (var app = new App(new { Fullness = 0, Habitat = 100, HungerDebt = 5, ClockSession = 1 }))
        {
            app.Screen(0);
            app.Clock("1 7200");
            string[] screen = app.Screen(0, texts => texts[0] == "Dolores passed away");
            Assert.Equal("6", screen[1]);
            Assert.Equal(new[] { "Cause", "Stats", "Messages", "Restart" }, screen.Skip(7).Take(4));
            app.Tap(1, 0, texts => texts[2] == "These are her final care levels.");
            app.Screen(0, texts => texts[2] == "She went too long without food.");
            // Two quick taps of action 3 should bring up the restart prompt and leave it there,
            // not confirm it.
            app.Host.Tap(3);
            app.Host.Tap(3);
            app.Screen(0, texts => texts[2] == "Start over with a new hatchling?");
            // The pause gives a late change time to arrive before checking that the prompt still
            // stands.
            Thread.Sleep(700);
            Assert.Equal("Start over with a new hatchling?", app.Screen(0)[2]);
            screen = app.Tap(3, 0, texts => texts[0] != "Dolores passed away");
            Assert.Equal(new[] { "Hatchling | Shy | Bond 0%", "72", "84" }, new[] { screen[0], screen[4], screen[6] });
            // Hatchling 2 shows the restart began a second life.
            Assert.Equal("Journal | Hatchling 2", app.Tap(5, 7)[0]);
        }
    }

    [Fact]
    public void OpeningResendsTheScreenAndClosingReturnsToTerrarium()
    {
        // The app starts closed, so the host reports app_open false until Open.
        using (var app = new App(new { Fullness = 0, Death = 1, ClockSession = 1 }, open: false))
        {
            app.Screen(0);
            int sent = app.Sent("set_view").Count;
            app.Host.Open();
            // Opening alone must cause another set_view.
            App.Wait(() => app.Sent("set_view").Count > sent, () => "the screen was not resent on open");
            app.Tap(3, 0, screen => screen[10] == "Confirm restart");
            app.Tap(5, 7);
            app.Host.Close();
            string[] closed = app.Screen(0);
            // Closing returns to the terrarium, where label [10] reads Restart again instead of
            // Confirm restart.
            Assert.Equal(new[] { "She went too long without food.", "Restart" }, new[] { closed[2], closed[10] });
        }
    }
}
