using System;
using System.IO;
using System.Linq;
using GovernmentTerminal;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Descriptors;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each job through the plug-in as the host joins it: Plugin.Load with its Harmony patches live, then the game's
/// calls on the stand-ins. The patches and the terminals are static, so each test unloads the plug-in after it.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Receives all console output from before the Host is built, so the plug-in's load line and
    /// later warnings and errors can be checked.
    /// </summary>
    private readonly StringWriter log = new();
    /// <summary>
    /// The writer in place before the test; Dispose puts it back.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private readonly Host host;

    public JobTests()
    {
        Console.SetOut(log);
        host = new Host();
    }

    public void Dispose()
    {
        // Unloading removes the plug-in's patches, so the next test's Host starts with unpatched
        // game methods.
        host.Plugin.Unload();
        Console.SetOut(console);
    }

    private string Play(params string[] lines)
    {
        // Each line is one Host.Frame, which also moves the clock on by 0.25.
        foreach (string line in lines) host.Frame(line);
        return host.Screen();
    }

    /// <summary>A frame in which the player types without pressing Enter.</summary>
    private string Type(string typed)
    {
        // Unlike Host.Frame, the clock does not move here, so a test sets Time.unscaledTime
        // itself; the last screen line returned is the prompt.
        Input.keysDown.Clear();
        Input.inputString = typed;
        host.App.Update();
        return host.Screen().Split('\n')[^1];
    }

    /// <summary>
    /// Host.Screen's text while all three original children show and the search field is empty; a
    /// test appends the listed count when it needs it.
    /// </summary>
    private const string Original = "[original interface: Search Field, Result List, Keyboard; search field ''";

    /// <summary>
    /// An empty postfix whose only use is to give a second Harmony id a patch of its own.
    /// </summary>
    private static void Untouched() { }

    [Fact]
    public void LoadBindsEnabledAndPatchesAndUnloadRestoresTerminalsAndRemovesOnlyItsOwnPatches()
    {
        // Binding with a false default still reads true, so the plug-in has already bound
        // General/Enabled with true.
        Assert.True(host.Plugin.Config.Bind("General", "Enabled", false, "").Value);
        Assert.Contains("[Info   :Government Terminal] Government Terminal 0.6.7 loaded", log.ToString());
        // Counts the patched methods whose owners include the given id.
        int Owned(string id) => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(id));
        Assert.Equal(9, Owned(Plugin.Id));
        var other = new Harmony("another.plugin");
        // The other id patches OnSetup, a method the plug-in also patches.
        other.Patch(AccessTools.Method(typeof(DatabaseApp), nameof(DatabaseApp.OnSetup)), postfix: new HarmonyMethod(typeof(JobTests), nameof(Untouched)));
        host.Open();

        host.Plugin.Unload();
        Assert.StartsWith(Original, host.Screen());
        // Unload leaves the other id's single patch in place while removing all nine of the
        // plug-in's.
        Assert.Equal((0, 1), (Owned(Plugin.Id), Owned("another.plugin")));
        other.UnpatchAll("another.plugin");
        // With no patches left, the app's own keyboard button writes into the search string again.
        host.App.KeyboardButton("A");
        Assert.Equal("A", host.App.searchString);
    }

    [Fact]
    public void TheGovernmentDatabaseBecomesTheTerminalAndOtherPoolsKeepTheOriginal()
    {
        host.Open();
        string[] screen = host.Screen().Split('\n');
        // The city name appears in capitals above a rule of 46 dashes.
        Assert.Equal(new[] { "PORT HOLLOW GOVERNMENT DATABASE", new string('-', 46), "SECURE SESSION ESTABLISHED", "Type HELP for commands. F8 restores the" }, screen[..4]);
        Assert.Equal("GOV›  ", screen[^1]);
        // None of the three original children is showing.
        Assert.Empty(Host.Shown(host.App));

        // Only the government pool is replaced: an employees window keeps all three children.
        Assert.Equal(3, Host.Shown(host.Open(DatabaseApp.CitizenPool.employees)).Length);
    }

    [Fact]
    public void ASetupThatThrowsKeepsTheOriginalScreenAndLogsAnError()
    {
        // Without a search field, setup throws InvalidOperationException, and the window keeps its
        // original children.
        host.Open(searchField: false);
        Assert.StartsWith(Original, host.Screen());
        Assert.Contains("[Error  :Government Terminal] Terminal setup failed; original database retained: System.InvalidOperationException", log.ToString());
    }

    [Fact]
    public void KeysReachThePromptOnlyWhileThePlayerLooksWithOneKeySoundPerFrame()
    {
        host.Open();
        // The o is removed by the backspace character before p is typed; at time 0 the cursor is
        // an underscore, and six characters in one frame give one key sound.
        Assert.Equal("GOV› help_", Type("helo\bp"));
        Assert.Equal(1, AudioController.Instance.played);
        Time.unscaledTime = 0.5f;
        // At 0.5 the cursor shows as a space, and a frame with nothing typed plays no sound.
        Assert.Equal("GOV› help ", Type(""));
        Assert.Equal(1, AudioController.Instance.played);
        Type("\n");
        Assert.Contains("HELP          List commands", host.Screen());

        // After 130 characters, 119 backspaces leave one x, so the line held 120; the prompt shows
        // only the last 39.
        Assert.Equal("GOV› " + new string('x', 39) + " ", Type(new string('x', 130)));
        Assert.Equal("GOV› x ", Type(new string('\b', 119)));
        // The app's own keyboard buttons now edit the prompt: y, z and a backspace leave xy there
        // and the search string empty.
        host.App.KeyboardButton("y");
        host.App.KeyboardButton("z");
        host.App.BackspaceButton();
        Assert.Equal(("GOV› xy ", ""), (host.Screen().Split('\n')[^1], host.App.searchString));

        // Looking along y from the origin, the screen's centre at z=1 lies at squared distance 1
        // from the ray, beyond 0.25, so keys are ignored.
        CameraController.Instance.cam.transform.forward = new Vector3(0f, 1f, 0f);
        Assert.Equal("GOV› xy ", Type("w\n"));
        // One sound each for the helo, Enter, 130 x and 119 backspace frames gives 4; the
        // looked-away frame adds none.
        Assert.Equal(4, AudioController.Instance.played);
    }

    [Fact]
    public void HelpListsTheCommandsAnUnknownOneIsRefusedAndABlankLineIsNotEchoed()
    {
        host.Open();
        string[] screen = Play("help", "launch", "").Split('\n');
        // The screen shows angle brackets as single guillemets, so the expected Help lines are
        // converted the same way before comparing the 11 after the echo.
        Assert.Equal(TerminalCommands.Help.Select(l => l.Replace("<", "‹").Replace(">", "›")), screen.SkipWhile(l => l != "GOV› help").Skip(1).Take(11));
        // The blank entry is not echoed as a prompt line; the lines before the prompt end with two
        // empty ones.
        Assert.Equal(new[] { "GOV› launch", "UNKNOWN COMMAND. Type HELP.", "", "" }, screen[^5..^1]);
    }

    [Fact]
    public void SearchUsesTheGamesSearchAndOpensOneOrTheExactMatchOrListsSeveral()
    {
        host.Open();
        // A single match opens its record at once.
        Assert.Contains("RECORD / Tomas Okafor", Play("SEARCH okafor"));
        // ada lind matches both Ada Lind and Ada Lindqvist; the exact full name is opened, and the
        // newline proves it is not Lindqvist.
        Assert.Contains("RECORD / Ada Lind\n", Play("find ADA LIND"));
        // Several matches are listed in directory order, Jean before Claire, unlike SHOWALL and
        // SIFT, which sort.
        Assert.Contains("GOV› search moreau\n2 RECORD(S) / PAGE 1 OF 1\n   1  Jean Moreau\n   2  Claire Moreau\nMultiple matches. Use OPEN ‹number› or SEARCH\n‹full name›.", Play("search moreau"));
        Assert.Contains("0 RECORD(S) / PAGE 1 OF 1\nNo records returned by database.", Play("SEARCH zed"));
        // The game's search receives the argument in capitals while the original children stay
        // hidden.
        Assert.Equal("ZED", host.App.searchString);
        Assert.Empty(Host.Shown(host.App));
        Assert.Contains("GOV› SEARCH\nUSAGE: SEARCH ‹name›", Play("SEARCH"));
    }

    /// <summary>
    /// A citizen who differs from the others only in name.
    /// </summary>
    private static Human Named(string first, string last) => Host.Citizen(first, last, Human.Gender.male, 30, EyeColour.blueEyes, 175,
        Height.average, Build.average, HairColour.black, HairType.@short, 9, "Clerk", 25000, "1 Test Street");

    [Fact]
    public void ShowAllListsEveryCitizenButThePlayerAToZTenAPage()
    {
        // With four more, 12 citizens besides the player fill two pages of ten.
        CityData.Instance.citizenDirectory.AddRange(new[] { Named("Zed", "Young"), Named("Yan", "Xu"), Named("Bea", "Wells"), Named("Ian", "Vale") });
        host.Open();
        string screen = Play("SHOWALL");
        // Bea Wells is third although added last, so the listing is sorted by full name.
        Assert.Contains("12 RECORD(S) / PAGE 1 OF 2\n   1  Ada Lind\n   2  Ada Lindqvist\n   3  Bea Wells\n", screen);
        Assert.Contains("  10  Tomas Okafor\nUse OPEN", screen);
        Assert.DoesNotContain("Alex Reed", screen);
        // The second NEXT stays on page 2.
        Assert.Contains("12 RECORD(S) / PAGE 2 OF 2\n  11  Yan Xu\n  12  Zed Young\n\n", Play("NEXT", "NEXT"));
        // The second PREV stays on page 1.
        Assert.Contains("12 RECORD(S) / PAGE 1 OF 2\n   1  Ada Lind\n", Play("PREV", "PREV"));
    }

    [Fact]
    public void SiftCombinesFiltersSortsAToZAndKeepsThePreviousResultsOnAnUnreadableFilter()
    {
        host.Open();
        // Filters may be separated by commas, and the applied ones are echoed.
        Assert.Contains("SIFT: GENDER=female, EYES=green\n2 RECORD(S) / PAGE 1 OF 1\n   1  Ada Lind\n   2  Mae Quinn\n", Play("SIFT gender female, eyes green"));
        // FILTER works like SIFT; build large admits Hugo's overweight build, and grey bald hair
        // leaves out Ada Lindqvist (short) and Tomas (black).
        Assert.Contains("   1  Hugo Brandt\nUse OPEN", Play("filter build large hair grey bald glasses yes"));
        // Tomas has only sideburns yet passes facialhair yes; Hugo has facial hair but at 172 cm
        // fails >180.
        Assert.Contains("   1  Jean Moreau\n   2  Tomas Okafor\nUse OPEN", Play("SIFT facialhair yes height >180"));
        // Heights 182, 160 and 170 all fall in 150-185.
        Assert.Contains("   1  Claire Moreau\n   2  Jean Moreau\n   3  Rin Sato\nUse OPEN", Play("SIFT eyes brown height 150-185"));
        // Bounds are inclusive, admitting shoe 7 and 8, and 40,000 is read with its comma.
        Assert.Contains("   1  Ada Lindqvist\n   2  Mae Quinn\nUse OPEN", Play("SIFT salary >40,000 job police age 30-60 shoe 7-8"));
        // nb matches non-binary, medium matches average height, initials RS and quay match 3 Quay
        // Road.
        Assert.Contains("   1  Rin Sato\nUse OPEN", Play("SIFT gender nb height medium initials rs address quay"));
        Play("SIFT blood o");
        // The blood filter gives every non-player citizen a blood type before comparing.
        Assert.DoesNotContain(CityData.Instance.citizenDirectory, h => !h.isPlayer && h.bloodType == Human.BloodType.none);

        Assert.Contains("Unknown filter 'colour'.\nSIFT ‹filter› ‹value› [filter value ...]\nage         30", Play("SIFT gender nb", "SIFT colour red"));
        // OPEN 1 still opens Rin Sato, so the unreadable filter kept the previous results.
        Assert.Contains("RECORD / Rin Sato", Play("OPEN 1"));
    }

    [Fact]
    public void SiftHelpFitsTheListingOrPagesWithNextAndPrev()
    {
        host.Open();
        Assert.Contains("GOV› SIFTHELP\n" + string.Join("\n", TerminalCommands.SiftHelp).Replace("<", "‹").Replace(">", "›"), Play("SIFTHELP"));
        // After a help listing that fits, NEXT pages the empty result list rather than the help.
        Assert.Contains("GOV› NEXT\n0 RECORD(S)", Play("NEXT"));
    }

    [Fact]
    public void SiftHelpPagesWhenTheScreenCannotMeasureMoreThanTwelveLines()
    {
        host.Font = null;
        host.Open();
        string[] first = Play("SIFTHELP").Split('\n');
        Assert.Equal(new[] { "SIFT HELP 1/2 (NEXT/PREV)", "SIFT ‹filter› ‹value› [filter value ...]" }, first[^14..^12]);
        Assert.Equal("facialhair  yes / no", first[^4]);
        // The second NEXT stays on page 2, which begins with the bloodtype line.
        Assert.Equal(new[] { "SIFT HELP 2/2 (NEXT/PREV)", "bloodtype   a / a+ / o ..." }, Play("NEXT", "NEXT").Split('\n')[^9..^7]);
        // PREV redraws page 1 from the top of the screen.
        Assert.StartsWith("SIFT HELP 1/2 (NEXT/PREV)\nSIFT ‹filter›", Play("PREV"));
    }

    [Fact]
    public void OpenShowsTheDossierGeneratesBloodGivesAPrintLetterOnceAndMergesTheRevealedKeys()
    {
        host.Open();
        // The game's next fingerprint letter number.
        GameplayController.Instance.printsLetterLoop = 27;
        Human claire = CityData.Instance.citizenDirectory.Single(h => h.firstName == "Claire");
        // OPEN 2 and show 2 both open Claire, second in the search list.
        string screen = Play("SEARCH moreau", "OPEN 2", "show 2");
        Assert.NotEqual(Human.BloodType.none, claire.bloodType);
        Assert.Contains("RECORD / Claire Moreau\nName:          Claire Moreau\nDate of Birth: " + claire.birthday + "\nGender:        Female\nEyes:          Brown\n" +
            "Height:        160 cm (Short)\nFingerprint:   AB\nShoe Size:     6\nBlood Type:    " + TerminalCommands.BloodType(claire.bloodType.ToString()) +
            "\nAddress:       7 Canal Street\nJob Title:     Nurse", screen);
        // Loop 27 shows as AB, and the game's counter moves on once although the record was opened
        // twice.
        Assert.Equal((27, 28), (claire.fingerprintLoop, GameplayController.Instance.printsLetterLoop));
        // The first nine merges pair the photo with each key the record reveals.
        Assert.Equal(new[] { Evidence.DataKey.address, Evidence.DataKey.height, Evidence.DataKey.shoeSize, Evidence.DataKey.build, Evidence.DataKey.gender,
            Evidence.DataKey.eyeColour, Evidence.DataKey.age, Evidence.DataKey.currentJob, Evidence.DataKey.homeAddress }.Select(key => (Evidence.DataKey.photo, key)),
            claire.evidenceEntry.merged.Take(9));
        // Only two results exist, so 3 is out of range.
        Assert.Contains("GOV› OPEN 3\nUSAGE: OPEN ‹number from the last search›", Play("OPEN 3"));
        Assert.Contains("GOV› OPEN two\nUSAGE", Play("OPEN two"));
    }

    [Fact]
    public void PrintSendsTheOpenRecordToTheGameOnceThePrinterIsFree()
    {
        host.Open();
        Assert.Contains("No selected record. Use SEARCH, then OPEN\n‹number›.", Play("PRINT"));
        // The single match opens a record, which PRINT hands to the game's print.
        Assert.Contains("Print request sent.", Play("SEARCH okafor", "PRINT"));
        Assert.Equal("Printed record of Tomas Okafor", host.Computer.printedDocument.name);
        // The printed document is still set, so a second print is refused.
        Assert.Contains("GOV› PRINT\nPRINTER BUSY. Collect the previous document\nfirst.", Play("PRINT"));
    }

    [Fact]
    public void ClearRecallAndScrollTheScreen()
    {
        host.Open();
        // After a clear, the screen begins with two empty lines and the prompt.
        Assert.StartsWith("\n\nGOV›", Play("HELP", "cls"));
        Assert.StartsWith("\n\nGOV›", Play("HELP", "{LeftControl+L}"));

        Play("SHOWALL");
        // An unsent draft that history browsing must give back.
        Type("sh");
        // History holds HELP, cls, HELP, SHOWALL; the Ctrl+L frame is no entry.
        Assert.Equal("GOV› SHOWALL", Play("{UpArrow}").Split('\n')[^1][..12]);
        // Three more Up presses reach the oldest entry.
        Assert.Equal("GOV› HELP", Play("{UpArrow}", "{UpArrow}", "{UpArrow}").Split('\n')[^1][..9]);
        // Down passes cls, HELP and SHOWALL, then returns the draft.
        Assert.Equal("GOV› sh", Play("{DownArrow}", "{DownArrow}", "{DownArrow}", "{DownArrow}").Split('\n')[^1][..7]);

        // The empty frame submits the draft sh before two HELPs fill the screen.
        string[] bottom = Play("", "HELP", "HELP").Split('\n');
        string[] up = Play("{PageUp}").Split('\n');
        // The old top 11 rows now stand 10 rows lower, so PageUp moved the view up by ten lines.
        Assert.Equal(bottom[..11], up[10..21]);
        Assert.Equal(bottom[..21], Play("{PageDown}").Split('\n')[..21]);
    }

    [Fact]
    public void QuitClosesTheDatabaseApp()
    {
        host.Open();
        // QUIT destroys the app object, which leaves the canvas, so Host reports it closed.
        Assert.Equal("[the database window is closed]", Play("QUIT"));
    }

    [Theory]
    [InlineData("OLDDB")]
    [InlineData("{F8}")]
    public void OldDbAndF8GiveTheWindowItsOriginalInterfaceBack(string command)
    {
        host.Open();
        // Restoring shows the children again with an empty search field listing 9, because the
        // game's search with an empty string matches every citizen, the player included.
        Assert.Equal(Original + ", 9 listed]", Play("SEARCH moreau", command));
        host.App.KeyboardButton("Q");
        Assert.Equal("Q", host.App.searchString);
    }

    [Fact]
    public void WithEnabledOffNewWindowsAndIconsStayStockAndAnOpenTerminalIsRestoredOnItsNextFrame()
    {
        var open = host.Open();
        // Bind returns the plug-in's own entry, so this turns it off while running.
        host.Plugin.Config.Bind("General", "Enabled", true, "").Value = false;
        // The window already open keeps its terminal until its next frame.
        Assert.Empty(Host.Shown(open));
        Play("");
        Assert.Equal(3, Host.Shown(open).Length);
        // A window opened while off keeps its original children.
        Assert.Equal(3, Host.Shown(host.Open()).Length);
        var stock = Sprite.Create(null, default, default, 100f);
        Assert.Same(stock, Host.DesktopIcon(new CruncherAppPreset { appContent = { DatabaseObject(DatabaseApp.CitizenPool.governmentDatabase, true) }, icon = stock }));
    }

    [Fact]
    public void HotkeysAreHeldBackOnlyWhileThePlayerTypesAtTheTerminal()
    {
        host.Open();
        var bio = new BioScreenController { inventoryOpen = true };
        bio.SelectSlot(2);
        SessionData.Instance.PauseGame(true);
        // While the player looks at the screen, slot selection and the pause into desktop mode are
        // held back.
        Assert.Equal((-1, true, false), (bio.selectedSlot, SessionData.Instance.play, SessionData.Instance.desktopMode));
        bio.SetInventoryOpen(false);
        bio.SetInventoryOpen(true);
        // Closing the inventory goes through; opening it is held back.
        Assert.False(bio.inventoryOpen);
        SessionData.Instance.PauseGame(false);
        // Unpausing without desktop mode still goes through.
        Assert.False(SessionData.Instance.play);

        CameraController.Instance.cam.transform.forward = new Vector3(0f, 1f, 0f);
        // Looking away, but with the computer as the current interactable.
        InteractionController.Instance.currentInteractable = host.Computer.ic;
        bio.SelectSlot(2);
        SessionData.Instance.PauseGame(true);
        bio.SetInventoryOpen(true);
        // Slot selection is still held back; the desktop pause and opening the inventory go
        // through.
        Assert.Equal((-1, true, true), (bio.selectedSlot, SessionData.Instance.desktopMode, bio.inventoryOpen));
        InteractionController.Instance.currentInteractable = null;
        bio.SelectSlot(2);
        // With neither, slot selection reaches the game.
        Assert.Equal(2, bio.selectedSlot);
    }

    /// <summary>
    /// App content with the database one level below the root; the active flag lets a test show
    /// that an inactive app is still found.
    /// </summary>
    private static GameObject DatabaseObject(DatabaseApp.CitizenPool pool, bool active)
    {
        var root = new GameObject("App content");
        var database = new GameObject("Database");
        database.AddComponent<DatabaseApp>().citizenPool = pool;
        database.transform.SetParent(root.transform, false);
        database.SetActive(active);
        return root;
    }

    [Fact]
    public void ADatabasePresetGetsTheSharedEmbeddedIconAndOthersOrAFailureKeepTheStockIcon()
    {
        var stock = Sprite.Create(null, default, default, 100f);
        // The inactive database is still recognized, so the stock icon is replaced.
        var first = Host.DesktopIcon(new CruncherAppPreset { appContent = { DatabaseObject(DatabaseApp.CitizenPool.governmentDatabase, false) }, icon = stock });
        // A null entry is passed over, and the second preset gets the very same sprite object.
        var second = Host.DesktopIcon(new CruncherAppPreset { appContent = { null, DatabaseObject(DatabaseApp.CitizenPool.governmentDatabase, true) }, icon = stock });
        Assert.NotSame(stock, first);
        Assert.Same(first, second);
        Assert.Equal((64, 64), (first.texture.width, first.texture.height));
        // An employees database and another app keep the stock icon.
        Assert.Same(stock, Host.DesktopIcon(new CruncherAppPreset { appContent = { DatabaseObject(DatabaseApp.CitizenPool.employees, true), new GameObject("Mail") }, icon = stock }));

        var closed = new GameObject("Closed app");
        UnityEngine.Object.Destroy(closed);
        Assert.Same(stock, Host.DesktopIcon(new CruncherAppPreset { appContent = { closed }, icon = stock }));
        // The exception's message is logged as a warning.
        Assert.Contains("[Warning:Government Terminal] Terminal desktop icon not applied: The object of type 'GameObject' (Closed app) has been destroyed.", log.ToString());
    }

    [Fact]
    public void ADestroyedWindowForgetsItsTerminal()
    {
        host.Open();
        // OnDestroy is called while the window stays on the canvas.
        host.App.OnDestroy();
        host.App.KeyboardButton("A");
        Assert.Equal("A", host.App.searchString);
    }

    [Fact]
    public void AnErrorInARunningTerminalRestoresTheOriginalScreenAndIsLogged()
    {
        host.Open();
        // With no city, the game's search throws NullReferenceException during SEARCH.
        CityData.Instance = null;
        Assert.StartsWith(Original, Play("SEARCH ada"));
        Assert.Contains("[Error  :Government Terminal] Terminal failed; original database restored: System.NullReferenceException", log.ToString());
    }
}
