/*
 * Keeps a persistent virtual snake alive against an external game clock and drives its phone
 * screens over a local line-based JSON connection. Main loads the saved Pet, connects to the host,
 * registers through Session and hands both to Run, reconnecting with growing delays whenever the
 * connection fails. Each Run tick polls for clicks, ages the pet by the time the clock file
 * reports, turns falling care levels into inbox messages, sends clicks either to Pet.Act on the
 * terrarium page or to Games for the other pages, saves after changes, and republishes the screen
 * only when its text or page differs. Pet holds all persisted state, while Games keeps the current
 * page and minigame progress in memory only. Passing --self-test runs scripted checks of both
 * classes instead of connecting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Dolores
{
    /// <summary>
    /// JavaScriptSerializer writes public fields as well as properties, which is how every public
    /// field of Pet reaches the save file and how Reply's lowercase property names bind to incoming
    /// JSON keys.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// UTF-8 without a byte order mark, used for the save file, the clock file and both directions
    /// of the socket stream.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The save lives next to the executable; Save writes a sibling file with a .tmp suffix before
    /// swapping it in.
    /// </summary>
    private static readonly string SavePath = Path.Combine(AppDir, "dolores-save.json");

    /// <summary>
    /// Inserts the portrait id as the second element and shifts the rest right, so ["Title", "Msg",
    /// "Feed"] with portrait "4" becomes ["Title", "4", "Msg", "Feed"]; fields must hold at least
    /// one element.
    /// </summary>
    private static string[] WithPortrait(string[] fields, string portrait)
    {
        return new[] { fields[0], portrait }.Concat(fields.Skip(1)).ToArray();
    }

    /// <summary>
    /// Accepts the save only if it parses and fullness, habitat and bond lie within 0..100, Updated
    /// is a positive tick count within DateTime's range, and LastPlay is not after Updated. A parse
    /// failure or any out-of-range value discards the file's contents and returns a default pet
    /// stamped with the current UTC time; Main then repairs null lists and Lives, which this check
    /// does not cover.
    /// </summary>
    private static Pet Load()
    {
        if (File.Exists(SavePath))
        {
            try
            {
                var pet = Json.Deserialize<Pet>(File.ReadAllText(SavePath, Utf8));
                if (pet != null && pet.Fullness >= 0 && pet.Fullness <= 100
                    && pet.Habitat >= 0 && pet.Habitat <= 100 && pet.Bond >= 0
                    && pet.Bond <= 100 && pet.Updated > 0
                    && pet.Updated <= DateTime.MaxValue.Ticks && pet.LastPlay >= 0
                    && pet.LastPlay <= pet.Updated)
                {
                    return pet;
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
        return new Pet { Updated = DateTime.UtcNow.Ticks };
    }

    private static void Save(Pet pet)
    {
        // Writing to a temporary file and then replacing the real one means a failed write leaves
        // the previous save readable. File.Replace requires the destination to exist, so the first
        // save moves the temporary file into place instead. Exceptions from either step reach the
        // caller, which reports them as a toast.
        string tempPath = SavePath + ".tmp";
        File.WriteAllText(tempPath, Json.Serialize(pet), Utf8);
        if (File.Exists(SavePath))
        {
            File.Replace(tempPath, SavePath, null);
        }
        else
        {
            File.Move(tempPath, SavePath);
        }
    }

    /// <summary>
    /// Compares the current hunger and habitat levels (0 normal, 1 below 10%, 2 at zero) with the
    /// levels stored at the previous check, and posts inbox messages only when a level rises.
    /// Returns true whenever a stored level changes, including a drop back to normal, so callers
    /// know to save; returns false for a dead pet or when nothing changed.
    /// </summary>
    private static bool UpdateAlerts(Pet pet, string path, long now)
    {
        int hunger, habitat;
        int mask = pet.AlertMask(out hunger, out habitat);
        if (pet.Death != 0 || (hunger == pet.HungerAlert && habitat == pet.HabitatAlert))
        {
            return false;
        }
        if (mask != 0)
        {
            // Bit 2 means fullness reached zero and bit 1 means it fell under 10%; only the more
            // severe one is posted, and habitat uses bits 8 and 4 the same way.
            if ((mask & 2) != 0)
            {
                pet.AddMessage("Critical fullness", "Dolores is at 0% fullness. Feed her now.");
            }
            else if ((mask & 1) != 0)
            {
                pet.AddMessage("Low fullness", "Dolores is below 10% fullness. Feed her soon.");
            }
            if ((mask & 8) != 0)
            {
                pet.AddMessage("Critical habitat", "The habitat is at 0%. Clean it now.");
            }
            else if ((mask & 4) != 0)
            {
                pet.AddMessage("Low habitat", "The habitat is below 10%. Clean it soon.");
            }
        }
        // Storing the lower level after recovery re-arms the alert: fullness going from 9.9 to 50
        // stores 0, so a later fall to 9 posts a new "Low fullness" message instead of being
        // suppressed.
        pet.HungerAlert = hunger;
        pet.HabitatAlert = habitat;
        return true;
    }

    /// <summary>
    /// Runs one session's tick loop until an exception from the connection ends it. Games is
    /// created per call, so every reconnect starts on the terrarium page, while the same pet object
    /// carries over between sessions.
    /// </summary>
    private static void Run(Session session, Pet pet)
    {
        Games games = new Games(new Random());
        // The last published texts; together with publishedPage they let unchanged screens go
        // unsent.
        string[] previous = null;
        string toast = null;
        // Both are UTC tick times: the toast disappears at toastUntil, and lastSave records when
        // the last clock-driven save happened.
        long toastUntil = 0, lastSave = 0;
        // Nonzero marks a pending restart confirmation and holds the earliest tick at which the
        // confirming tap is accepted.
        long confirmRestart = 0;
        bool wasOpen = false;
        // Starting at -1 forces the first page publish and the first unread count to be sent.
        int publishedPage = -1, publishedUnread = -1;
        // The clock file comes from DOLORES_CLOCK_FILE when set, otherwise from dolores-clock.txt
        // two directories above the executable's folder.
        string clockPath = Environment.GetEnvironmentVariable("DOLORES_CLOCK_FILE");
        if (string.IsNullOrEmpty(clockPath))
            clockPath = Path.GetFullPath(Path.Combine(AppDir, "..", "..", "dolores-clock.txt"));

        while (true)
        {
            // Every tick starts with a poll; the reply says whether the phone app is open and
            // carries the clicks made since the last poll.
            Reply polled = session.Send("poll_events", null);
            long now = DateTime.UtcNow.Ticks;
            // Age only advances Updated; stat decay happens solely in SyncClock, so the pet does
            // not change while the clock file stays still.
            pet.Age(now);
            int previousDeath = pet.Death;
            bool clockSynced = pet.SyncClock(clockPath);
            bool alertChanged = UpdateAlerts(pet, clockPath, now);
            // Any alert change is saved at once. Clock progress alone is saved when it killed the
            // pet or when 20,000,000 ticks (2 seconds) have passed since the last such save, which
            // limits disk writes while the clock advances every tick; lastSave starts at 0, so the
            // first synced tick always saves.
            if (alertChanged ||
                (clockSynced && (pet.Death != previousDeath || now - lastSave >= 20000000L)))
            {
                try { Save(pet); lastSave = now; }
                catch (IOException) { toast = "Progress could not save."; toastUntil = now + TimeSpan.FromSeconds(5).Ticks; }
                catch (UnauthorizedAccessException) { toast = "Progress could not save."; toastUntil = now + TimeSpan.FromSeconds(5).Ticks; }
            }
            // A dead pet may stay only on the inbox (page 5) or the journal (page 7); any other
            // page is sent back to the memorial on page 0.
            if (pet.Death != 0 && games.Page != Games.Inbox && games.Page != Games.Journal) games.Reset();
            // Closing the app cancels a pending restart confirmation, clears any toast and returns
            // to the terrarium page, so the next opening starts fresh.
            if (!polled.app_open) confirmRestart = 0;
            if (!polled.app_open || now >= toastUntil) toast = null;
            if (!polled.app_open) games.Reset();
            // True only on the tick the app goes from closed to open; it forces a publish below
            // even when the texts are unchanged.
            bool opened = polled.app_open && !wasOpen;
            wasOpen = polled.app_open;
            if (polled.app_open && polled.events != null)
            {
                foreach (PhoneEvent click in polled.events)
                {
                    int action;
                    // Clicks made on another page are dropped, so a stale click cannot act on a
                    // screen that has since changed. The kind must be "client_act_" (11
                    // characters) followed by a number from 0 to 6: "client_act_4" yields 4, while
                    // "client_act_x" or "client_act_7" is skipped.
                    if (click.page != games.Page || click.kind == null ||
                        !click.kind.StartsWith("client_act_", StringComparison.Ordinal) ||
                        !int.TryParse(click.kind.Substring(11), out action) ||
                        action < 0 || action > 6) continue;
                    bool changed = false;
                    // Action 6 is the Messages label appended to every screen, so it opens the
                    // inbox from any page, whether the pet is alive or dead.
                    if (action == 6)
                    {
                        games.ShowInbox();
                    }
                    else if (pet.Death != 0 && games.Page == 5 && action == 3)
                    {
                        games.Reset();
                    }
                    else if (pet.Death != 0 && games.Page == 0 && action == 5)
                    {
                        games.ShowJournal();
                    }
                    else if (pet.Death != 0 && games.Page == 0 && (action == 2 || action == 4))
                    {
                        games.ShowInbox();
                    }
                    else if (pet.Death != 0 && games.Page == 0)
                    {
                        // Restart needs two taps: the first sets a deadline 500 ms ahead and
                        // switches the memorial to its confirmation text; taps before that
                        // deadline are ignored, and the first tap after it restarts the pet.
                        if (action == 3)
                        {
                            if (confirmRestart == 0)
                            {
                                confirmRestart = now + TimeSpan.FromMilliseconds(500).Ticks;
                                continue;
                            }
                            if (now < confirmRestart) continue;
                            pet.Restart(now);
                            confirmRestart = 0;
                            changed = true;
                        }
                        else
                        {
                            // Other memorial actions cancel any pending restart and set a toast
                            // (none for action 0) that lasts five seconds; nothing is saved.
                            confirmRestart = 0;
                            toast = action == 2 ? "Final bond: " + pet.Bond + "%."
                                : action == 1 ? "These are her final care levels." : null;
                            toastUntil = now + TimeSpan.FromSeconds(5).Ticks;
                            continue;
                        }
                    }
                    else if (games.Page == 0 && action < 3) { toastUntil = now + TimeSpan.FromSeconds(5).Ticks; changed = pet.Act(click.kind, now, out toast); }
                    else { toast = null; changed = games.Choose(action, pet, now); }
                    // Only a living pet on the terrarium reaches Pet.Act for actions 0 to 2, and
                    // its reply shows for five seconds; every other click goes to Games.Choose and
                    // clears the toast. A false result means nothing persistent changed, so no
                    // save is made.
                    if (!changed) continue;
                    // Alerts are re-evaluated before saving so the action's effect lands in the
                    // same write; feeding above 10%, for example, re-arms the low-fullness alert.
                    // A failed save shows a toast and returns to the terrarium page.
                    UpdateAlerts(pet, clockPath, now);
                    try { Save(pet); }
                    catch (IOException) { toast = "Progress could not save."; toastUntil = now + TimeSpan.FromSeconds(5).Ticks; games.Reset(); }
                    catch (UnauthorizedAccessException) { toast = "Progress could not save."; toastUntil = now + TimeSpan.FromSeconds(5).Ticks; games.Reset(); }
                }
            }
            // The unread count is sent to the host only when it differs from the last value sent.
            int unread = pet.Unread();
            if (unread != publishedUnread)
            {
                session.SetUnread(unread);
                publishedUnread = unread;
            }
            // With the app closed, a screen is rendered only when the page differs from the last
            // published one, such as the switch back to page 0 on close; otherwise the tick just
            // waits 400 ms.
            if (!polled.app_open && previous != null && publishedPage == games.Page) { Thread.Sleep(400); continue; }
            // Page 0 shows the terrarium view from Pet, with the toast as its message line; all
            // other pages render from Games. Both produce ten fields: title, message, four stat
            // fields and four button labels for actions 0 to 3.
            string[] texts = games.Page == 0 ? pet.View(toast) : games.View(pet, now);
            if (pet.Death != 0 && games.Page == 0)
            {
                texts = confirmRestart != 0
                    ? pet.Memorial(true)
                    : pet.Memorial(false, toast);
                // Slot 8 is the button for action 2, which the dead-pet handling above sends to
                // the inbox, so the memorial's "Bond" label is replaced to match.
                texts[8] = "Messages";
            }
            else if (games.Page == 0 && pet.ClockSession == 0 && toast == null)
            {
                texts[1] = "Waiting for the GTA clock.";
            }
            string portrait = games.Portrait();
            // On the terrarium the portrait follows the first matching rule: death cause (6
            // hunger, 7 habitat), habitat under 25 (2), fullness under 40 (1), a thriving pet (3),
            // otherwise 0. Other pages keep the id chosen by Games.
            if (games.Page == 0)
            {
                if (pet.Death != 0) portrait = pet.Death == 1 ? "6" : "7";
                else if (pet.Habitat < 25) portrait = "2";
                else if (pet.Fullness < 40) portrait = "1";
                else if (pet.Bond >= 40 && pet.Habitat >= 70 && pet.Fullness >= 60)
                    portrait = "3";
                else portrait = "0";
            }
            // A thriving living pet whose last upgrade is owned shows that upgrade's picture
            // instead, id 8 plus the upgrade index; a cork hide (index 1) gives "9". Only the
            // shedding rule below overrides this.
            if (games.Page == 0 && pet.Death == 0 && pet.Upgrades != 0 &&
                pet.HasUpgrade(pet.LastUpgrade) && pet.Habitat >= 70 && pet.Fullness >= 60)
                portrait = (8 + pet.LastUpgrade).ToString(CultureInfo.InvariantCulture);
            // The eleventh field labels action 4: Back in the workshop, Upgrades for a living pet,
            // Messages for a dead one.
            texts = texts.Concat(new[] { games.Page == Games.Workshop ? "Back"
                : (pet.Death == 0 ? "Upgrades" : "Messages") }).ToArray();
            if (games.Page == 0 && pet.Death == 0)
            {
                // The growth stage is prefixed to the title only for a living pet on the
                // terrarium.
                texts[0] = pet.Stage() + " | " + texts[0];
                // Shedding with both levels at 25 or more shows portrait 14; otherwise the plain
                // and thriving portraits (0 and 3) become the stage picture: 11 hatchling, 12
                // juvenile, 13 adult. Warning portraits 1 and 2 and upgrade portraits are kept.
                if (pet.Shedding() && pet.Fullness >= 25 && pet.Habitat >= 25)
                    portrait = "14";
                else if (portrait == "0" || portrait == "3")
                    portrait = pet.Stage() == "Adult" ? "13" : pet.Stage() == "Juvenile" ? "12" : "11";
            }
            // The last two labels belong to action 5, which reads Terrarium while the journal is
            // open because there it leads back, and action 6, the inbox.
            texts = texts.Concat(new[] { games.Page == Games.Journal ? "Terrarium" : "Journal", "Messages" }).ToArray();
            // The portrait is added last so it becomes field 1, right after the title, giving
            // fourteen published fields in all.
            texts = WithPortrait(texts, portrait);
            // An unchanged screen on the same page is skipped unless the app has just opened, in
            // which case the current screen is resent to the freshly opened app.
            if (!opened && previous != null && publishedPage == games.Page && previous.SequenceEqual(texts)) { Thread.Sleep(polled.app_open ? 150 : 400); continue; }
            session.Publish(games.Page, texts);
            previous = texts;
            publishedPage = games.Page;
            // Polls every 150 ms while the app is open and every 400 ms while it is closed.
            Thread.Sleep(polled.app_open ? 150 : 400);
        }
    }

    /// <summary>
    /// Read from manifest.json beside the executable. Every request carries the slug; name and
    /// version are sent only when registering.
    /// </summary>
    public sealed class Manifest
    {
        public string slug { get; set; }
        public string name { get; set; }
        public string version { get; set; }
    }

    /// <summary>
    /// One click from the host: kind names the action as "client_act_N", and page is the page the
    /// click was made on, which Run compares with the current page.
    /// </summary>
    public sealed class PhoneEvent
    {
        public string kind { get; set; }
        public int page { get; set; }
    }

    /// <summary>
    /// Reply to any request. Session uses type and code for errors and token and layout from
    /// registration; Run reads app_open and events from polls.
    /// </summary>
    public sealed class Reply
    {
        public string type { get; set; }
        public string code { get; set; }
        public string token { get; set; }
        public bool layout { get; set; }
        public bool app_open { get; set; }
        public PhoneEvent[] events { get; set; }
    }

    /// <summary>
    /// Inbox entry; Read is false when posted and only ReadInbox sets it.
    /// </summary>
    public sealed class CareMessage
    {
        public string Subject;
        public string Body;
        public bool Read;
    }

    /// <summary>
    /// Everything about the pet that survives a restart of the program. The serializer saves each
    /// public field, so adding one changes the save format, and Load validates only a few of them.
    /// </summary>
    public sealed class Pet
    {
        /// <summary>
        /// Fullness and Habitat are percentages from 0 to 100, held as doubles so hourly decay can
        /// leave fractions; new pets start at 72 and 84.
        /// </summary>
        public double Fullness = 72;
        public double Habitat = 84;
        /// <summary>
        /// A whole percentage from 0 to 100; fractional decay waits in BondDebt.
        /// </summary>
        public int Bond;
        /// <summary>
        /// UTC tick time of the last Age call; Load requires it to be positive.
        /// </summary>
        public long Updated;
        /// <summary>
        /// Tick time of the last play or bonding minigame, used for the one-minute rest; 0 means
        /// never.
        /// </summary>
        public long LastPlay;
        /// <summary>
        /// Last accepted clock line: the session id and the elapsed seconds within that session.
        /// ClockSession 0 means no line has been accepted yet.
        /// </summary>
        public long ClockSession;
        public long ClockSeconds;
        /// <summary>
        /// Number of the current hatchling, starting at 1 and raised by Restart.
        /// </summary>
        public int Lives = 1;
        /// <summary>
        /// Milestones, newest first, at most 24.
        /// </summary>
        public List<string> Journal = new List<string>();
        /// <summary>
        /// Hours already spent at zero fullness or habitat. Each stat allows six such hours before
        /// death, and feeding or cleaning resets its debt.
        /// </summary>
        public double HungerDebt;
        public double HabitatDebt;
        public double BondDebt;
        /// <summary>
        /// 0 alive, 1 died of hunger, 2 died of habitat neglect.
        /// </summary>
        public int Death;
        /// <summary>
        /// Alert level last recorded by UpdateAlerts for each stat: 0 normal, 1 under 10%, 2 at
        /// zero.
        /// </summary>
        public int HungerAlert;
        public int HabitatAlert;
        public List<CareMessage> Messages = new List<CareMessage>();
        /// <summary>
        /// Minigame currency in half steps, capped at 999; decimal keeps 0.5 exact through JSON.
        /// </summary>
        public decimal Supplies;
        /// <summary>
        /// Tick time before which no new minigame may start.
        /// </summary>
        public long NextMinigame;
        /// <summary>
        /// Bit i set means upgrade i is owned: 0 bedding, 1 cork hide, 2 heat lamp.
        /// </summary>
        public int Upgrades;
        public int LastUpgrade;
        /// <summary>
        /// Hours the pet has actually lived by the game clock; drives stage and shedding.
        /// </summary>
        public double LifeHours;
        public int Sheds;
        /// <summary>
        /// Best minigame score per game, out of 3.
        /// </summary>
        public int BestTrail;
        public int BestMemory;
        public int BestHandling;

        /// <summary>
        /// Hatchling below 24 hours, juvenile from 24, adult from 72.
        /// </summary>
        public string Stage()
        {
            if (LifeHours >= 72) return "Adult";
            if (LifeHours >= 24) return "Juvenile";
            return "Hatchling";
        }
        /// <summary>
        /// True during the first six hours of every 48-hour cycle after the first: hours 48 to 54,
        /// 96 to 102 and so on; hours 47 and 54 are false.
        /// </summary>
        public bool Shedding() { return LifeHours >= 48 && LifeHours % 48 < 6; }
        /// <summary>
        /// Keeps the newest entry first and drops the oldest beyond 24 entries.
        /// </summary>
        public void Record(string entry)
        {
            Journal.Insert(0, entry);
            if (Journal.Count > 24) Journal.RemoveAt(Journal.Count - 1);
        }
        /// <summary>
        /// Only a strictly higher score is stored and journaled. Any name other than Handling or
        /// Hide Memory counts as the scent trail.
        /// </summary>
        public void RecordGame(string gameName, int score)
        {
            int best = gameName == "Handling" ? BestHandling
                : gameName == "Hide Memory" ? BestMemory : BestTrail;
            if (score <= best) return;
            if (gameName == "Handling") BestHandling = score;
            else if (gameName == "Hide Memory") BestMemory = score;
            else BestTrail = score;
            Record(gameName + " best: " + score + "/3.");
        }
        /// <summary>
        /// Ids outside 0..2 are never owned.
        /// </summary>
        public bool HasUpgrade(int id)
        {
            return id >= 0 && id < 3 && (Upgrades & (1 << id)) != 0;
        }
        /// <summary>
        /// Fails without changes when the pet is dead, the id is out of range, the upgrade is owned
        /// or supplies are short; otherwise pays, sets the bit, remembers the id for the portrait
        /// and journals it.
        /// </summary>
        public bool BuyUpgrade(int id, int cost)
        {
            string[] names = { "Fresh bedding installed.",
                "Cork hide installed.", "Heat lamp installed." };
            if (Death != 0 || id < 0 || id > 2) return false;
            if (HasUpgrade(id) || Supplies < cost) return false;
            Supplies -= cost;
            Upgrades |= 1 << id;
            LastUpgrade = id;
            Record(names[id]);
            return true;
        }
        public int Unread() { return Messages.Count(message => !message.Read); }
        /// <summary>
        /// Newest first; beyond 20 the oldest message is dropped, whether read or not.
        /// </summary>
        public void AddMessage(string subject, string body)
        {
            Messages.Insert(0, new CareMessage { Subject = subject, Body = body });
            if (Messages.Count > 20) Messages.RemoveAt(Messages.Count - 1);
        }
        /// <summary>
        /// Reports the current levels through hunger and habitat even for a dead pet, but sets mask
        /// bits only for living pets and only for levels above the stored ones: fullness 0 with
        /// HungerAlert 1 gives bit 2, while fullness 5 with HungerAlert 2 gives nothing.
        /// </summary>
        public int AlertMask(out int hunger, out int habitat)
        {
            hunger = Fullness <= 0 ? 2 : Fullness < 10 ? 1 : 0;
            habitat = Habitat <= 0 ? 2 : Habitat < 10 ? 1 : 0;
            if (Death != 0) return 0;
            int mask = 0;
            if (hunger > HungerAlert) mask |= hunger == 2 ? 2 : 1;
            if (habitat > HabitatAlert) mask |= habitat == 2 ? 8 : 4;
            return mask;
        }
        /// <summary>
        /// Advances the pet by game-clock seconds. Fullness drops 10 points per hour (8 with the
        /// heat lamp), habitat 5 (4 with bedding) and bond 1.25 (1 with the cork hide). Each stat
        /// may sit at zero for six hours in total before the pet dies. Example: fullness 10,
        /// habitat 100, six hours: fullness hits zero after one hour, so HungerDebt becomes 5; one
        /// more hour finds one hour of grace left, which it uses up, so Death becomes 1.
        /// </summary>
        public void AdvanceGame(double seconds)
        {
            if (Death != 0 || seconds <= 0) return;
            double hours = seconds / 3600;
            double hungerRate = HasUpgrade(2) ? 8 : 10;
            double habitatRate = HasUpgrade(0) ? 4 : 5;
            double bondFactor = HasUpgrade(1) ? 1 : 1.25;
            double hungerEmptyHours = Fullness / hungerRate;
            double habitatEmptyHours = Habitat / habitatRate;
            // Hours from now until death by each cause: the time to reach zero plus whatever part
            // of the six-hour grace is unused.
            double hungerDeathHours = hungerEmptyHours + Math.Max(0, 6 - HungerDebt);
            double habitatDeathHours = habitatEmptyHours + Math.Max(0, 6 - HabitatDebt);
            // Growth and decay stop at the moment of death, so a long gap does not age a dead pet
            // further.
            double active = Math.Min(hours, Math.Min(hungerDeathHours, habitatDeathHours));
            double previousAge = LifeHours;
            LifeHours += active;
            if (previousAge < 24 && LifeHours >= 24) Record("Dolores grew into a juvenile.");
            if (previousAge < 72 && LifeHours >= 72) Record("Dolores reached adulthood.");
            // Completed sheds are counted from the window ends at 54, 102, 150 and so on:
            // floor((hours - 6) / 48). Moving from 53 to 54 hours raises the count from 0 to 1;
            // several windows completed in one step add several sheds but only one journal line.
            int oldSheds = previousAge < 54 ? 0 : (int)((previousAge - 6) / 48);
            int newSheds = LifeHours < 54 ? 0 : (int)((LifeHours - 6) / 48);
            if (newSheds > oldSheds)
            {
                Sheds += newSheds - oldSheds;
                Record("Dolores finished shedding.");
            }
            // Bond decay carries fractions forward: bond 10 with the default factor over six hours
            // gives 7.5, so 7 points are lost and 0.5 waits for the next step. The debt is cleared
            // when bond reaches zero.
            if (Bond > 0)
            {
                double amount = BondDebt + active * bondFactor;
                int lost = (int)Math.Min(Bond, Math.Floor(amount));
                Bond -= lost;
                BondDebt = Bond == 0 ? 0 : amount - lost;
            }
            Fullness = Math.Max(0, Fullness - hungerRate * active);
            Habitat = Math.Max(0, Habitat - habitatRate * active);
            // Only the part of this step spent at zero adds to the debt.
            HungerDebt += Math.Max(0, active - hungerEmptyHours);
            HabitatDebt += Math.Max(0, active - habitatEmptyHours);
            // The pet dies when the elapsed time reaches the nearer deadline; a tie counts as
            // hunger.
            if (hours >= Math.Min(hungerDeathHours, habitatDeathHours))
            {
                Death = hungerDeathHours <= habitatDeathHours ? 1 : 2;
                Record(Death == 1 ? "Dolores passed away from hunger."
                    : "Dolores passed away after habitat neglect.");
            }
        }
        /// <summary>
        /// Reads one line "session seconds" from the clock file and advances the pet by the game
        /// time it reports. Within a session only the increase applies: "42 900" then "42 15300"
        /// advances four hours. A larger session id starts a new count from zero, so its full
        /// seconds apply, and the very first accepted line only sets the baseline. Older sessions,
        /// non-increasing seconds and malformed lines are ignored. Returns true only when a new
        /// reading was accepted.
        /// </summary>
        public bool SyncClock(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // Sharing read, write and delete lets the writer keep updating or replacing the
                // file while it is open here; a missing or locked file just makes this tick return
                // false.
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Utf8))
                {
                    string line = reader.ReadLine();
                    // Only the first line is read, and a line longer than 80 characters is
                    // rejected before parsing.
                    if (line == null || line.Length > 80) return false;
                    string[] parts = line.Split(' ');
                    long session, seconds;
                    if (parts.Length != 2 || !long.TryParse(parts[0], out session) ||
                        !long.TryParse(parts[1], out seconds) || session <= 0 ||
                        seconds < 0 || seconds > 315360000 || session < ClockSession)
                        return false;
                    if (session == ClockSession && seconds <= ClockSeconds) return false;
                    if (session == ClockSession) AdvanceGame(seconds - ClockSeconds);
                    else if (ClockSession != 0) AdvanceGame(seconds);
                    ClockSession = session;
                    ClockSeconds = seconds;
                    return true;
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Starts a new hatchling in place: journals the old and new lives and resets stats, age,
        /// debts, death and alert levels. Supplies, upgrades, best scores, sheds, messages, the
        /// clock baseline and the minigame cooldown carry over.
        /// </summary>
        public void Restart(long now)
        {
            Record("Hatchling " + Lives + " ended with " + Bond + "% bond.");
            Lives++;
            LifeHours = 0;
            Record("Hatchling " + Lives + " arrived.");
            Fullness = 72;
            Habitat = 84;
            Bond = 0;
            HungerDebt = HabitatDebt = BondDebt = 0;
            Death = 0;
            HungerAlert = HabitatAlert = 0;
            Updated = now;
            LastPlay = 0;
        }
        /// <summary>
        /// Ten fields in the layout of View; confirm swaps the message and the last button for the
        /// restart prompt, and a non-null detail replaces the cause text.
        /// </summary>
        public string[] Memorial(bool confirm, string detail = null)
        {
            return new[] {
                "Dolores passed away",
                confirm ? "Start over with a new hatchling?"
                    : detail ?? (Death == 1 ? "She went too long without food."
                        : "Her habitat went too long without care."),
                "Fullness", Percent(Fullness), "Habitat", Percent(Habitat),
                "Cause", "Stats", "Bond", confirm ? "Confirm restart" : "Restart"
            };
        }
        /// <summary>
        /// Only moves Updated forward; earlier times are ignored.
        /// </summary>
        public void Age(long now)
        {
            if (now <= Updated) return;
            Updated = now;
        }

        /// <summary>
        /// Applies terrarium action 0 feed, 1 play or 2 clean, returning false with a reason when
        /// refused. Feeding is refused at 85 or more and adds 32; cleaning is refused at 90 or more
        /// and adds 42, or 55 while shedding; both cap at 100 and clear their debt. Play needs no
        /// shedding, both levels at 25 or more and a minute since LastPlay, then trades 8 fullness
        /// and 5 habitat for 5 bond, so it never drives a level below zero.
        /// </summary>
        public bool Act(string action, long now, out string message)
        {
            Age(now);
            message = Mood();
            switch (action)
            {
                case "client_act_0":
                    if (Fullness >= 85) { message = "Dolores is still full."; return false; }
                    Fullness = Math.Min(100, Fullness + 32); HungerDebt = 0; message = "Dinner disappeared in one gulp."; break;
                case "client_act_1":
                    if (Shedding()) { message = "Shedding. Let Dolores rest."; return false; }
                    if (Fullness < 25) { message = "Dolores wants dinner first."; return false; }
                    if (Habitat < 25) { message = "Clean the terrarium first."; return false; }
                    if (now - LastPlay < TimeSpan.FromMinutes(1).Ticks) { message = "Dolores is taking a short break."; return false; }
                    LastPlay = now; Fullness -= 8; Habitat -= 5; Bond = Math.Min(100, Bond + 5);
                    message = "Dolores explored the hide."; break;
                case "client_act_2":
                    if (Habitat >= 90) { message = "The terrarium is already clean."; return false; }
                    Habitat = Math.Min(100, Habitat + (Shedding() ? 55 : 42)); HabitatDebt = 0; message = "Fresh bedding. Happy snake."; break;
                default: return false;
            }
            return true;
        }

        public string BondPhase()
        {
            if (Bond >= 75) return "Attached";
            if (Bond >= 40) return "Trusting";
            if (Bond >= 15) return "Curious";
            return "Shy";
        }

        /// <summary>
        /// Checks run from most to least urgent, so zero levels outrank under-10% levels, which
        /// outrank shedding, low care and the contented lines.
        /// </summary>
        public string Mood()
        {
            if (Fullness <= 0 && Habitat <= 0) return "Critical. Feed and clean now.";
            if (Fullness <= 0) return "Critical. Feed Dolores now.";
            if (Habitat <= 0) return "Critical. Clean the habitat now.";
            if (Fullness < 10 && Habitat < 10) return "Under 10%. Feed and clean soon.";
            if (Fullness < 10) return "Fullness under 10%. Feed soon.";
            if (Habitat < 10) return "Habitat under 10%. Clean soon.";
            if (Shedding()) return "Shedding. Keep her habitat clean.";
            if (Fullness < 25 && Habitat < 25) return "Stressed. Feed and clean.";
            if (Fullness < 25) return "Hunting. Dolores wants dinner.";
            if (Habitat < 25) return "Restless. Change the bedding.";
            if (Fullness >= 85) return "Basking after a big meal.";
            if (Bond >= 75 && Habitat >= 70) return "Dolores comes out to greet you.";
            if (Bond >= 40) return "Dolores watches you from her hide.";
            return "Dolores is curled up in her hide.";
        }

        /// <summary>
        /// Rounds to the nearest whole number, with halves going to the even neighbour as
        /// Math.Round does by default: 72.5 shows 72, 66.67 shows 67.
        /// </summary>
        public static string Percent(double value) { return ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Terrarium screen: a title with the bond phase, the message or mood, two label and value
        /// pairs with a word grade (fullness under 25 Hungry, under 60 Peckish; habitat under 25
        /// Dirty, under 70 Worn), and the labels for actions 0 to 3.
        /// </summary>
        public string[] View(string message)
        {
            string hungerStatus = Fullness < 25 ? "Hungry" : Fullness < 60 ? "Peckish" : "Fed";
            string habitatStatus = Habitat < 25 ? "Dirty" : Habitat < 70 ? "Worn" : "Fresh";
            return new[] {
                BondPhase() + " | Bond " + Bond + "%", message ?? Mood(),
                "Fullness / " + hungerStatus, Percent(Fullness),
                "Habitat / " + habitatStatus, Percent(Habitat),
                "Feed", "Play", "Clean", "Minigames"
            };
        }
    }

    /// <summary>
    /// Navigation and minigame state for every page except the terrarium; nothing here is saved,
    /// and results are written into Pet.
    /// </summary>
    private sealed class Games
    {
        /// <summary>
        /// Page numbers exchanged with the host; page 0, the terrarium, is handled by Run and Pet.
        /// </summary>
        public const int Lobby = 1, Trail = 2, Memory = 3, Results = 4, Workshop = 6,
            Journal = 7, Handling = 8, Inbox = 5;
        private const int Rounds = 3;
        /// <summary>
        /// Costs, names and effects are indexed by the Pet upgrade id; each effect matches the
        /// lower rate in AdvanceGame (habitat 5 to 4, bond 1.25 to 1, fullness 10 to 8).
        /// </summary>
        private static readonly int[] UpgradeCost = { 4, 6, 8 };
        private static readonly string[] UpgradeName = { "Fresh Bedding", "Cork Hide", "Heat Lamp" };
        private static readonly string[] UpgradeEffect = { "Habitat drains 20% slower.",
            "Bond drains 20% slower.", "Fullness drains 20% slower." };
        private static readonly string[] Hides = { "Left", "Middle", "Right" };
        /// <summary>
        /// calmUntil marks when the handling window opens; journalIndex, upgrade and messageIndex
        /// are the current selection on their pages; round and hits track the running game.
        /// </summary>
        private long calmUntil;
        private int journalIndex, upgrade, messageIndex, round, hits;
        private string upgradeNotice;
        /// <summary>
        /// Three random hide indexes chosen by Begin, the answer for each round of the trail and
        /// memory games.
        /// </summary>
        private readonly int[] pattern = new int[Rounds];
        private readonly Random random;
        private int game;
        /// <summary>
        /// revealUntil ends the memory game's four-second display; clue is the current trail hint;
        /// result is the text shown on the results page.
        /// </summary>
        private long revealUntil;
        private string clue;
        private string result;

        public int Page { get; private set; }
        private string GameName()
        {
            return game == Trail ? "Scent Trail" : game == Memory ? "Hide Memory" : "Handling";
        }
        public void ShowJournal() { journalIndex = 0; Page = Journal; }
        /// <summary>
        /// Newer moves toward index 0 because the journal is newest first, and Older stops at the
        /// last entry. Never reports a saveable change.
        /// </summary>
        private bool JournalAction(int action, Pet pet)
        {
            if (action == 0) journalIndex = Math.Max(0, journalIndex - 1);
            if (action == 1) journalIndex = Math.Min(Math.Max(0, pet.Journal.Count - 1), journalIndex + 1);
            if (action == 2) ShowInbox();
            if (action >= 3) Page = 0;
            return false;
        }
        /// <summary>
        /// Actions 0 to 2 select an upgrade, 3 buys the selected one and 4 leaves; returns true
        /// only after a purchase so Run saves it.
        /// </summary>
        private bool WorkshopAction(int action, Pet pet)
        {
            if (action == 4) { Page = 0; return false; }
            if (action < 3) { upgrade = action; upgradeNotice = null; return false; }
            if (pet.HasUpgrade(upgrade)) { upgradeNotice = "Already installed."; return false; }
            if (!pet.BuyUpgrade(upgrade, UpgradeCost[upgrade]))
            {
                upgradeNotice = "Earn more supplies in minigames."; return false;
            }
            upgradeNotice = "Installed. " + UpgradeEffect[upgrade]; return true;
        }
        public void ShowInbox() { messageIndex = 0; Page = Inbox; }
        /// <summary>
        /// Back (3) goes to the minigame lobby. With messages present, 0 and 1 move through them
        /// and 2 marks the shown one read, returning true only when it was unread.
        /// </summary>
        private bool ReadInbox(int action, Pet pet)
        {
            if (action == 3) { Page = Lobby; return false; }
            if (pet.Messages.Count == 0) return false;
            if (action == 0) messageIndex = Math.Max(0, messageIndex - 1);
            if (action == 1) messageIndex = Math.Min(pet.Messages.Count - 1, messageIndex + 1);
            if (action == 2 && !pet.Messages[messageIndex].Read)
            {
                pet.Messages[messageIndex].Read = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The workshop shows the selected upgrade (8 to 10), handling 13, trail 4 and memory 5;
        /// results reuse the finished game's id, and other pages return "none", which Run replaces
        /// only on the terrarium.
        /// </summary>
        public string Portrait()
        {
            if (Page == Workshop) return (8 + upgrade).ToString(CultureInfo.InvariantCulture);
            if (Page == Handling || (Page == Results && game == Handling)) return "13";
            if (Page == Trail || (Page == Results && game == Trail)) return "4";
            if (Page == Memory || (Page == Results && game == Memory)) return "5";
            return "none";
        }

        public Games(Random random) { this.random = random; }

        public void Reset()
        {
            Page = 0;
        }

        /// <summary>
        /// Handles the clicks Run passes on, returning true when Pet changed in a way worth saving.
        /// Order matters: the journal is checked before action 5 so that action leaves it, except
        /// action 4 for a living pet, which opens the workshop as its label says; actions 5 and 4
        /// are checked before the inbox so they work there too.
        /// </summary>
        public bool Choose(int action, Pet pet, long now)
        {
            if (Page == Journal && !(action == 4 && pet.Death == 0)) return JournalAction(action, pet);
            if (action == 5) { ShowJournal(); return false; }
            if (Page == Workshop) return WorkshopAction(action, pet);
            if (action == 4)
            {
                if (pet.Death == 0) { Page = Workshop; upgradeNotice = null; }
                return false;
            }
            if (Page == Inbox) return ReadInbox(action, pet);
            // Lobby action 2 starts handling once bond is 60 or more; below that the button is
            // labelled Messages and opens the inbox.
            if (Page == Lobby && action == 2)
            {
                if (pet.Bond >= 60) Begin(Handling, pet, now);
                else ShowInbox();
                return false;
            }
            // On the terrarium, action 3 (Minigames) opens the lobby.
            if (Page == 0)
            {
                if (action == 3) Page = Lobby;
                return false;
            }
            // Action 3 toggles between the lobby and the terrarium, and from a game or the results
            // returns to the lobby, dropping any game in progress.
            if (action == 3) { Page = Page == Lobby ? 0 : Lobby; return false; }
            // From the lobby or results, 0 starts the trail and 1 the memory game if the cooldown
            // allows; action 2 on results returns to the terrarium.
            if (Page == Lobby || Page == Results)
            {
                if (action == 2) { Page = 0; return false; }
                if (action > 1) return false;
                Begin(action == 0 ? Trail : Memory, pet, now);
                return false;
            }
            // In a running game only hides 0 to 2 count, and clicks while the memory pattern is
            // still shown are ignored.
            if (action < 0 || action >= Hides.Length) return false;
            if (Page == Memory && now < revealUntil) return false;
            // Handling counts a hit only for action 1 within three seconds after calmUntil; every
            // such tap, hit or miss, ends the round and schedules the next window 2 to 4 seconds
            // later.
            if (Page == Handling)
            {
                if (action != 1) return false;
                if (now >= calmUntil && now <= calmUntil + TimeSpan.FromSeconds(3).Ticks) hits++;
                calmUntil = now + TimeSpan.FromSeconds(2 + random.Next(3)).Ticks;
            }
            else if (action == pattern[round]) hits++;
            round++;
            if (round < Rounds)
            {
                // The trail shows a new clue each round; memory keeps asking from the pattern
                // shown at the start.
                if (Page == Trail) clue = TrailClue(pattern[round]);
                return false;
            }
            // After the third round the results page opens and a three-minute cooldown starts;
            // every finished game returns true, so the cooldown and any new best are saved.
            Page = Results;
            pet.NextMinigame = now + TimeSpan.FromMinutes(3).Ticks;
            result = hits + "/" + Rounds + " correct.";
            pet.RecordGame(GameName(), hits);
            if (hits >= 2)
            {
                const decimal MaxSupplies = 999M;
                // Two hits earn 0.5 supplies and three earn 1, never beyond 999; at the cap the
                // award is 0 and no supplies text is added.
                decimal award = Math.Min(MaxSupplies - pet.Supplies,
                    hits == Rounds ? 1M : .5M);
                pet.Supplies += award;
                if (award > 0) result += " +" + award.ToString("0.#", CultureInfo.InvariantCulture) + " supplies.";
                // Bond is granted only when the pet is not shedding, both levels are at least 25
                // and a minute has passed since LastPlay: +4 for two hits and +8 for three, capped
                // at 100, costing 6 fullness and 4 habitat and restarting the rest timer.
                if (pet.Shedding()) result += " Dolores is shedding.";
                else if (pet.Fullness < 25 || pet.Habitat < 25) result += " Care for Dolores first.";
                else if (now - pet.LastPlay < TimeSpan.FromMinutes(1).Ticks) result += " Dolores is resting.";
                else
                {
                    int bond = Math.Min(100 - pet.Bond, hits == Rounds ? 8 : 4);
                    pet.Bond += bond; pet.Fullness -= 6; pet.Habitat -= 4; pet.LastPlay = now;
                    if (bond > 0) result += " Bond +" + bond + "%.";
                }
            }
            return true;
        }

        /// <summary>
        /// Rounds the remaining time up to whole seconds and shows minutes:seconds: 179.2 s left
        /// shows "3:00", and 59 s shows "0:59".
        /// </summary>
        private static string Cooldown(Pet pet, long now)
        {
            long remaining = Math.Max(0, pet.NextMinigame - now);
            long seconds = (remaining + TimeSpan.TicksPerSecond - 1)
                / TimeSpan.TicksPerSecond;
            return "Next game in " + seconds / 60 + ":"
                + (seconds % 60).ToString("00", CultureInfo.InvariantCulture) + ".";
        }

        /// <summary>
        /// During the cooldown a start is refused, and from results the page falls back to the
        /// lobby, which shows the countdown. Otherwise it draws a new pattern, resets round and
        /// hits, sets the first trail clue, starts the four-second memory reveal and, for handling,
        /// opens the first window three seconds away.
        /// </summary>
        private void Begin(int selected, Pet pet, long now)
        {
            if (now < pet.NextMinigame)
            {
                if (Page == Results) Page = Lobby;
                return;
            }
            game = selected; Page = selected;
            round = hits = 0;
            // Each round's hide is drawn independently, so repeats such as Left, Left, Right are
            // possible.
            for (int i = 0; i < pattern.Length; i++) pattern[i] = random.Next(Hides.Length);
            clue = TrailClue(pattern[0]);
            revealUntil = now + TimeSpan.FromSeconds(4).Ticks;
            if (selected == Handling) calmUntil = now + TimeSpan.FromSeconds(3).Ticks;
        }

        private static string TrailClue(int hide)
        {
            return new[] {
                "Scent by the water dish.", "Scent under the basking lamp.",
                "Scent beside the cork log."
            }[hide];
        }

        /// <summary>
        /// Builds ten fields for the current page in the layout Pet.View uses. Journal best scores
        /// show as percentages of three rounds, so 2 of 3 shows 67.
        /// </summary>
        public string[] View(Pet pet, long now)
        {
            if (Page == Journal)
            {
                string entry = pet.Journal.Count == 0 ? "Your milestones will appear here."
                    : pet.Journal[Math.Min(journalIndex, pet.Journal.Count - 1)];
                return new[] {
                    "Journal | Hatchling " + pet.Lives, entry,
                    "Best Trail", Pet.Percent(100.0 * pet.BestTrail / Rounds),
                    "Best Memory", Pet.Percent(100.0 * pet.BestMemory / Rounds),
                    "Newer", "Older", "Messages", "Back" };
            }
            if (Page == Workshop)
            {
                string status = pet.HasUpgrade(upgrade) ? "Installed" : "Buy " + UpgradeCost[upgrade];
                return new[] {
                    UpgradeName[upgrade] + " | " + pet.Supplies.ToString("0.#",
                        CultureInfo.InvariantCulture) + " supplies",
                    upgradeNotice ?? UpgradeEffect[upgrade],
                    "Habitat", Pet.Percent(pet.Habitat),
                    "Fullness", Pet.Percent(pet.Fullness),
                    "Bedding", "Hide", "Lamp", status
                };
            }
            if (Page == Inbox)
            {
                CareMessage message = pet.Messages.Count == 0 ? null
                    : pet.Messages[messageIndex];
                return new[] {
                    message == null ? "Messages"
                        : (messageIndex + 1) + "/" + pet.Messages.Count + " " + message.Subject,
                    message == null ? "No care messages yet." : message.Body,
                    "Fullness", Pet.Percent(pet.Fullness), "Habitat", Pet.Percent(pet.Habitat),
                    "Newer", "Older", "Mark read", "Back"
                };
            }
            if (Page == Lobby || Page == Results)
            {
                return new[] {
                    Page == Lobby ? "Minigames" : GameName(), Page == Lobby ? now < pet.NextMinigame
                        ? Cooldown(pet, now) : "Follow a scent or remember a route."
                        : result,
                    "Bond", Pet.Percent(pet.Bond), "Fullness", Pet.Percent(pet.Fullness),
                    "Trail", "Memory",
                    Page == Lobby ? (pet.Bond >= 60 ? "Handling" : "Messages") : "Care",
                    Page == Lobby ? "Terrarium" : "Games"
                };
            }
            if (Page == Handling)
            {
                // Before calmUntil the player must wait, during the next three seconds a tap
                // counts, and after that the next tap only advances the round.
                string status = now < calmUntil ? "Wait for Dolores to settle."
                    : now <= calmUntil + TimeSpan.FromSeconds(3).Ticks
                    ? "Calm now. Tap Handle!" : "Too late. Tap Handle for next round.";
                return new[] {
                    "Handling | Round " + (round + 1), status,
                    "Round", Pet.Percent(100.0 * round / Rounds),
                    "Bond", Pet.Percent(pet.Bond), "Wait", "Handle", "Wait", "Quit"
                };
            }
            // The memory pattern, such as "Left > Right > Left", is listed only during the reveal;
            // after that the player picks from memory.
            bool showing = Page == Memory && now < revealUntil;
            string gameStatus = Page == Trail ? clue
                : showing ? string.Join(" > ", pattern.Select(i => Hides[i]).ToArray())
                : "Pick hide " + (round + 1) + " of " + Rounds + ".";
            return new[] {
                Page == Trail ? "Scent Trail" : "Hide Memory", gameStatus,
                "Round", Pet.Percent(100.0 * round / Rounds),
                "Bond", Pet.Percent(pet.Bond), Page == Trail ? "Water" : "Left",
                Page == Trail ? "Lamp" : "Middle", Page == Trail ? "Log" : "Right", "Quit"
            };
        }

        /// <summary>
        /// A scripted run against seeded Random that reads private state for the answers; returns 0
        /// on success or the number of the first failed check. The first trail win with LastPlay 0
        /// gives bond 8 and fullness 72 - 6 = 66; the same win with LastPlay equal to the start
        /// time gives supplies but no bond. Later steps check the cooldown text, the memory reveal,
        /// buying bedding for 4 of 6 supplies, its slower drain of 76 - 4 = 72 habitat after an
        /// hour, and a perfect handling game.
        /// </summary>
        public static int SelfTest()
        {
            long start = 6000000000;
            Pet pet = new Pet { Updated = start };
            Games games = new Games(new Random(7));
            games.Choose(3, pet, start);
            if (games.Page != Lobby) return 1;
            games.Choose(0, pet, start);
            if (games.Page != Trail || games.Portrait() != "4") return 2;
            for (int i = 0; i < Rounds; i++) games.Choose(games.pattern[i], pet, start);
            if (games.Page != Results || games.Portrait() != "4" || pet.Bond != 8
                || pet.Fullness != 66)
                return 3;

            Pet supplyPet = new Pet { LastPlay = start, Updated = start };
            Games supplyGames = new Games(new Random(1));
            supplyGames.Choose(3, supplyPet, start);
            supplyGames.Choose(0, supplyPet, start);
            for (int i = 0; i < Rounds; i++)
                supplyGames.Choose(supplyGames.pattern[i], supplyPet, start);
            if (supplyPet.Supplies != new decimal(1) || supplyPet.Bond != 0
                || supplyPet.Fullness != 72)
                return 19;

            Pet partialPet = new Pet { Updated = start };
            supplyGames.Reset();
            supplyGames.Choose(3, partialPet, start);
            supplyGames.Choose(0, partialPet, start);
            supplyGames.Choose(supplyGames.pattern[0], partialPet, start);
            supplyGames.Choose(supplyGames.pattern[1], partialPet, start);
            supplyGames.Choose((supplyGames.pattern[2] + 1) % 3, partialPet, start);
            if (partialPet.Supplies != new decimal(0.5)) return 20;
            // Round-trips through JSON to check that a 0.5 supply balance and the cooldown survive
            // saving.
            partialPet = new JavaScriptSerializer().Deserialize<Pet>(
                new JavaScriptSerializer().Serialize(partialPet));
            if (partialPet.Supplies != new decimal(0.5)
                || partialPet.NextMinigame != start + TimeSpan.FromMinutes(3).Ticks)
                return 21;
            // Action 1 on results tries the memory game during the cooldown, falls back to the
            // lobby and shows 3:00.
            games.Choose(1, pet, start);
            if (games.Page != Lobby || games.View(pet, start)[1]
                != "Next game in 3:00.") return 22;
            start += TimeSpan.FromMinutes(3).Ticks;
            games.Choose(1, pet, start);
            if (games.Page != Memory || games.View(pet, start)[1].IndexOf(" > ", StringComparison.Ordinal) < 0) return 4;
            games.Choose(games.pattern[0], pet, start);
            if (games.round != 0) return 5;
            long completed = start + TimeSpan.FromMinutes(1).Ticks;
            for (int i = 0; i < Rounds; i++) games.Choose(games.pattern[i], pet, completed);
            if (pet.Bond != 16 || games.Page != Results || games.Portrait() != "5") return 6;

            if (pet.Supplies != 2)
                return 10;
            pet.Supplies += 4;
            games.Choose(4, pet, completed);
            if (games.Page != Workshop || games.Portrait() != "8")
                return 11;
            if (!games.Choose(3, pet, completed) || pet.Supplies != 2
                || !pet.HasUpgrade(0))
                return 12;
            if (games.Choose(3, pet, completed) || pet.Supplies != 2)
                return 13;
            games.Choose(1, pet, completed);
            if (games.Portrait() != "9" || games.Choose(3, pet, completed))
                return 14;
            pet.AdvanceGame(3600);
            if (pet.Habitat != 72) return 15;

            // Page is set directly to results; two back actions then reach the terrarium.
            games.Page = Results;
            games.Choose(3, pet, completed); games.Choose(3, pet, completed);
            if (games.Page != 0) return 7;
            pet.Bond = 75;
            games.Choose(3, pet, completed);
            completed += TimeSpan.FromMinutes(3).Ticks;
            games.Choose(2, pet, completed);
            if (games.Page != Handling) return 16;
            games.Choose(0, pet, completed);
            if (games.round != 0) return 17;
            pet.LastPlay = 0;
            for (int i = 0; i < Rounds; i++) games.Choose(1, pet, games.calmUntil);
            if (games.Page != Results || pet.BestHandling != Rounds) return 18;
            pet.Bond = 75; pet.Habitat = 84;
            if (pet.BondPhase() != "Attached" || !pet.Mood().Contains("greet")) return 8;
            pet.Fullness = 20; pet.Habitat = 20;
            if (!pet.Mood().StartsWith("Stressed", StringComparison.Ordinal)) return 9;
            return 0;
        }
    }

    /// <summary>
    /// One registered connection to the host. Each Send writes a JSON object as one line and blocks
    /// for exactly one reply line, so calls must not overlap.
    /// </summary>
    private sealed class Session
    {
        private readonly StreamReader reader;
        private readonly StreamWriter writer;
        private readonly Manifest manifest;
        private string token;

        public Session(Stream stream, Manifest manifest)
        {
            this.manifest = manifest;
            reader = new StreamReader(stream, Utf8);
            writer = new StreamWriter(stream, Utf8) { AutoFlush = true };
        }

        /// <summary>
        /// Every message carries protocol version 1, its type and the app slug, plus the token once
        /// registered; extra fields are merged in, and a duplicate key throws. An unauthorized
        /// reply ends the whole process with exit code 0; any other error reply throws
        /// InvalidDataException, which Main treats as a lost connection.
        /// </summary>
        public Reply Send(string kind, IDictionary<string, object> fields = null)
        {
            Dictionary<string, object> message = new Dictionary<string, object> {
                { "v", 1 }, { "type", kind }, { "slug", manifest.slug }
            };
            if (token != null) message.Add("token", token);
            if (fields != null) foreach (var field in fields) message.Add(field.Key, field.Value);
            writer.WriteLine(Json.Serialize(message));
            string line = reader.ReadLine();
            // A closed connection throws EndOfStreamException, an IOException, so Main reconnects.
            if (line == null) throw new EndOfStreamException();
            Reply reply = Json.Deserialize<Reply>(line);
            if (reply.code == "unauthorized")
            {
                Environment.Exit(0);
            }
            if (reply.type == "error") throw new InvalidDataException(reply.code);
            return reply;
        }

        /// <summary>
        /// Must run before other requests so later ones carry the token; a missing token throws and
        /// leads to a reconnect. Returns the host's layout flag.
        /// </summary>
        public bool Register()
        {
            Reply reply = Send("register", new Dictionary<string, object> {
                { "name", manifest.name }, { "version", manifest.version }
            });
            token = reply.token;
            if (string.IsNullOrEmpty(token)) throw new InvalidDataException("Missing session token");
            return reply.layout;
        }

        /// <summary>
        /// Integer slot 0 holds the unread message count.
        /// </summary>
        public void SetUnread(int unread)
        {
            Send("set_int", new Dictionary<string, object> { { "slot", 0 }, { "value", unread } });
        }

        public void Publish(int page, string[] texts)
        {
            Send("set_view", new Dictionary<string, object> { { "page", page }, { "texts", texts } });
        }

        /// <summary>
        /// Fills text slots 0 and 1 with a notice when the host reports no layout support; Main
        /// then exits with code 2.
        /// </summary>
        public void LayoutUnavailable()
        {
            Send("set_text", new Dictionary<string, object> { { "slot", 0 }, { "value", "Layout unavailable" } });
            Send("set_text", new Dictionary<string, object> { { "slot", 1 }, { "value", "Requires iFruit Store 0.2.0." } });
        }
    }

    /// <summary>
    /// Offline checks of Pet, UpdateAlerts and Games that return 0 on success or a failure code,
    /// with Games' codes offset by 20. A temporary clock file is written beside the executable and
    /// deleted afterwards.
    /// </summary>
    private static int SelfTest()
    {
        long now = DateTime.UtcNow.Ticks;
        Pet pet = new Pet { Updated = now };
        // Two hours of wall time change nothing because decay follows only the game clock; two
        // game hours then give 72 - 20 = 52 fullness and 84 - 10 = 74 habitat.
        pet.Age(now + TimeSpan.FromHours(2).Ticks);
        if (pet.Fullness != 72 || pet.Habitat != 84) return 11;
        pet.AdvanceGame(TimeSpan.FromHours(2).TotalSeconds);
        if (pet.Fullness != 52 || pet.Habitat != 74) return 12;

        // Fullness 10 lasts one hour plus six of grace: after six hours the pet lives with bond 10
        // - 7 = 3, and one more hour kills it by hunger.
        Pet deathPet = new Pet { Fullness = 10, Habitat = 100, Bond = 10 };
        deathPet.AdvanceGame(TimeSpan.FromHours(6).TotalSeconds);
        if (deathPet.Death != 0 || deathPet.Bond != 3) return 13;
        deathPet.AdvanceGame(TimeSpan.FromHours(1).TotalSeconds);
        if (deathPet.Death != 1 || deathPet.Memorial(false)[9] != "Restart") return 14;

        Pet habitatPet = new Pet { Fullness = 100, Habitat = 5 };
        habitatPet.AdvanceGame(TimeSpan.FromHours(7).TotalSeconds);
        if (habitatPet.Death != 2) return 15;
        habitatPet.Restart(now);
        if (habitatPet.Death != 0 || habitatPet.Fullness != 72 || habitatPet.Habitat != 84) return 16;

        // Feeding from zero clears five hours of hunger debt, so the pet survives another hour at
        // 32 - 10 = 22.
        Pet fedPet = new Pet { Fullness = 0, Habitat = 100, HungerDebt = 5, Updated = now };
        string actMessage;
        if (!fedPet.Act("client_act_0", now, out actMessage)) return 17;
        fedPet.AdvanceGame(TimeSpan.FromHours(1).TotalSeconds);
        if (fedPet.Death != 0 || fedPet.HungerDebt != 0 || fedPet.Fullness != 22) return 18;

        string clockPath = Path.Combine(AppDir, "clock-test-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            Pet clock = new Pet { Updated = now, Bond = 10 };
            // The first line only sets the baseline; the second adds 14,400 seconds, four hours:
            // fullness 72 - 40 = 32, habitat 84 - 20 = 64, bond 10 - 5 = 5. Rereading the same
            // line changes nothing.
            File.WriteAllText(clockPath, "42 900", Utf8);
            if (!clock.SyncClock(clockPath) || clock.Fullness != 72) return 19;
            File.WriteAllText(clockPath, "42 15300", Utf8);
            if (!clock.SyncClock(clockPath) || clock.Fullness != 32 || clock.Habitat != 64
                || clock.Bond != 5 || clock.SyncClock(clockPath)) return 20;
            clock = new JavaScriptSerializer().Deserialize<Pet>(new JavaScriptSerializer().Serialize(clock));
            // After a JSON round-trip, the new session 43 applies its full 3,600 seconds, the
            // older session 42 is ignored, and 176,400 seconds into session 43 the pet dies of
            // hunger.
            File.WriteAllText(clockPath, "43 3600", Utf8);
            if (!clock.SyncClock(clockPath) || clock.Fullness != 22
                || clock.ClockSession != 43) return 21;
            File.WriteAllText(clockPath, "42 60000", Utf8);
            if (clock.SyncClock(clockPath)) return 22;
            File.WriteAllText(clockPath, "43 176400", Utf8);
            if (!clock.SyncClock(clockPath) || clock.Death != 1 || clock.Fullness != 0) return 23;

            // Exactly 10% raises no alert; 9.9 posts one and repeating it posts nothing, both
            // stats at zero post two critical messages, recovery clears the level, and a new drop
            // posts again.
            Pet alerts = new Pet { Fullness = 10, Habitat = 10 };
            if (UpdateAlerts(alerts, clockPath, now)) return 24;
            alerts.Fullness = 9.9;
            if (!UpdateAlerts(alerts, clockPath, now) || alerts.Unread() != 1
                || alerts.Messages[0].Subject != "Low fullness") return 25;
            if (UpdateAlerts(alerts, clockPath, now)) return 26;
            alerts.Fullness = 0; alerts.Habitat = 0;
            if (!UpdateAlerts(alerts, clockPath, now + 1) || alerts.Unread() != 3
                || alerts.Messages[0].Subject != "Critical habitat") return 27;
            alerts.Fullness = 50;
            if (!UpdateAlerts(alerts, clockPath, now + 2) || alerts.HungerAlert != 0) return 28;
            alerts.Fullness = 9;
            if (!UpdateAlerts(alerts, clockPath, now + 3)
                || alerts.Messages[0].Subject != "Low fullness") return 29;
            alerts = new JavaScriptSerializer().Deserialize<Pet>(new JavaScriptSerializer().Serialize(alerts));
            Games inboxGames = new Games(new Random(1));
            inboxGames.ShowInbox();
            if (inboxGames.Page != Games.Inbox || !inboxGames.Choose(2, alerts, now)
                || alerts.Unread() != 3) return 30;
        }
        finally
        {
            File.Delete(clockPath); File.Delete(clockPath + ".alert");
        }

        // Crossing 24 hours journals the juvenile stage; hour 48 is shedding and blocks play;
        // moving from 53 to 54 hours completes one shed.
        Pet shedPet = new Pet { LifeHours = 23, Updated = now, Fullness = 100, Habitat = 100 };
        shedPet.AdvanceGame(TimeSpan.FromHours(1).TotalSeconds);
        if (shedPet.Stage() != "Juvenile" || shedPet.Journal.Count != 1) return 41;
        shedPet.LifeHours = 48;
        if (!shedPet.Shedding()) return 42;
        if (shedPet.Act("client_act_1", now, out actMessage)) return 42;
        shedPet.LifeHours = 53;
        shedPet.AdvanceGame(TimeSpan.FromHours(1).TotalSeconds);
        if (shedPet.Sheds != 1 || shedPet.Shedding()) return 43;

        shedPet.LifeHours = 72;
        if (shedPet.Stage() != "Adult") return 44;
        shedPet.Restart(now);
        if (shedPet.Lives != 2 || shedPet.Stage() != "Hatchling"
            || shedPet.Journal.Count < 3) return 45;
        int status = Games.SelfTest();
        if (status != 0) return 20 + status;
        return 0;
    }

    /// <summary>
    /// Loads the manifest and the pet, makes sure a save exists, then keeps connecting to the host
    /// on local port 9121. A session ends only by exception: socket, I/O and protocol errors wait
    /// and reconnect with the delay doubling from 250 ms up to 5 seconds, and a successful
    /// registration resets it. Other exceptions end the program.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
        Manifest manifest = Json.Deserialize<Manifest>(File.ReadAllText(Path.Combine(AppDir, "manifest.json"), Utf8));
        Pet pet = Load();
        // A save holding null lists or a Lives below 1 passes Load's checks, so those values are
        // repaired here.
        if (pet.Messages == null) pet.Messages = new List<CareMessage>();
        if (pet.Journal == null) pet.Journal = new List<string>();
        if (pet.Lives < 1) pet.Lives = 1;
        // Writes an initial save when none exists; a failure here is ignored, and the next save
        // tries again.
        if (!File.Exists(SavePath))
        {
            try { Save(pet); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        int delayMilliseconds = 250;
        while (true)
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", 9121))
                {
                    // Three-second timeouts turn a silent host into an IOException on read or
                    // write, which ends the session and leads to a reconnect.
                    client.ReceiveTimeout = client.SendTimeout = 3000;
                    Session session = new Session(client.GetStream(), manifest);
                    // Without layout support the notice is shown and the program exits with code 2
                    // instead of retrying.
                    if (!session.Register()) { session.LayoutUnavailable(); return 2; }
                    delayMilliseconds = 250;
                    // The same Pet instance carries into the next session after a reconnect.
                    Run(session, pet);
                }
            }
            catch (SocketException) { }
            catch (IOException) { }
            catch (InvalidDataException) { }
            Thread.Sleep(delayMilliseconds);
            delayMilliseconds = Math.Min(delayMilliseconds * 2, 5000);
        }
    }
}
