/*
 * Replaces a DatabaseApp's screen with a text terminal, keeping at most one terminal per app in a
 * static dictionary. Attach builds a full-size panel over the canvas, hides the app's own children
 * after recording their active state, and prints a banner. Tick polls Unity input while the player
 * looks at the screen and feeds typed characters to Type, which edits a command buffer and calls
 * Submit on Enter. Submit sends each verb to a handler that appends wrapped lines to an output
 * list; Render turns the visible slice into one TextMeshPro label. SEARCH, SIFT and SHOWALL fill a
 * shared match list that OPEN, NEXT/PREV and PRINT read, so those commands need a listing first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace GovernmentTerminal;

internal sealed class TerminalWindow
{
    /// <summary>
    /// Keyed by the app's GetInstanceID. Attach adds an entry, and Restore or Forget removes it, so
    /// Find returns null once a window is gone.
    /// </summary>
    private static readonly Dictionary<int, TerminalWindow> Windows = new();

    /// <summary>
    /// When a record is opened or printed, Reveal merges each of these keys with the photo key on
    /// the citizen's evidence entry.
    /// </summary>
    private static readonly Evidence.DataKey[] RevealedKeys =
    {
        Evidence.DataKey.address,
        Evidence.DataKey.height,
        Evidence.DataKey.shoeSize,
        Evidence.DataKey.build,
        Evidence.DataKey.gender,
        Evidence.DataKey.eyeColour,
        Evidence.DataKey.age,
        Evidence.DataKey.currentJob,
        Evidence.DataKey.homeAddress
    };

    private readonly DatabaseApp app;
    private GameObject panel;
    private TextMeshProUGUI text;
    /// <summary>
    /// Holds each direct child of the app root with its activeSelf at attach time, so Restore can
    /// return every child to its own earlier state.
    /// </summary>
    private readonly List<(GameObject, bool)> originals = new();
    /// <summary>
    /// Holds already wrapped display lines. Write keeps at most 500 of them, and Render shows only
    /// a slice.
    /// </summary>
    private readonly List<string> output = new();
    /// <summary>
    /// Holds submitted commands, oldest first, capped at 100.
    /// </summary>
    private readonly List<string> history = new();
    private string buffer = "";
    /// <summary>
    /// A value equal to history.Count means the user is not browsing, and the buffer shows the
    /// draft.
    /// </summary>
    private int historyIndex;
    /// <summary>
    /// Saves the text typed before the first Up press, so it comes back when browsing returns past
    /// the newest entry.
    /// </summary>
    private string draft = "";
    /// <summary>
    /// Holds the citizens from the last SEARCH, SIFT or SHOWALL. OPEN numbers are 1-based indexes
    /// into this list.
    /// </summary>
    private readonly List<Human> matches = new();
    private int page;
    /// <summary>
    /// Is non-null only while a paged SIFTHELP listing is open. While it is set, NEXT/PREV page the
    /// help text instead of the matches.
    /// </summary>
    private int? siftHelpPage;
    /// <summary>
    /// Counts lines scrolled back from the newest output line. Zero shows the latest output.
    /// </summary>
    private int scroll;
    /// <summary>
    /// Starts at the minimum, and MeasureListingLines may raise it to fit the real text height.
    /// </summary>
    private int listingLines = TerminalCommands.ListingLines;
    private Human selected;
    /// <summary>
    /// cursor stores the current blink phase. closing makes repeated QUIT commands do nothing.
    /// </summary>
    private bool cursor, closing;

    private TerminalWindow(DatabaseApp app) => this.app = app;

    internal static TerminalWindow Find(DatabaseApp app) =>
        Windows.TryGetValue(app.GetInstanceID(), out var window) ? window : null;

    /// <summary>
    /// Does nothing if the app already has a terminal. The window is registered before CreateScreen
    /// builds its panel.
    /// </summary>
    internal static void Attach(DatabaseApp app)
    {
        if (Find(app) != null) return;
        var window = new TerminalWindow(app);
        Windows.Add(app.GetInstanceID(), window);
        window.CreateScreen();
    }

    private void CreateScreen()
    {
        var root = app.GetComponent<RectTransform>();
        // The font and material are copied from searchText, so the terminal cannot be built
        // without it.
        if (root == null || app.searchText == null)
            throw new InvalidOperationException("Database screen or font unavailable.");
        // Prefers the computer's OS canvas as parent and falls back to the app's own root.
        var canvas = app.controller?.osCanvas?.GetComponent<RectTransform>() ?? root;

        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i).gameObject;
            originals.Add((child, child.activeSelf));
        }

        panel = new GameObject("GovernmentTerminal") { layer = app.gameObject.layer };
        var rect = panel.AddComponent<RectTransform>();
        rect.SetParent(canvas, false);
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        // Stretched over the whole parent and made the last sibling, so it draws on top of the
        // hidden screen.
        rect.SetAsLastSibling();
        var background = panel.AddComponent<Image>();
        background.color = new Color(0.035f, 0.035f, 0.035f, 1f);
        // An opaque background that also takes UI raycasts, so pointer events stop at the
        // terminal.
        background.raycastTarget = true;

        var textObject = new GameObject("TerminalText") { layer = panel.layer };
        var textRect = textObject.AddComponent<RectTransform>();
        textRect.SetParent(rect, false);
        // Insets the text by 2.5% at each side, 2% at the bottom and 1.5% at the top.
        textRect.anchorMin = new Vector2(0.025f, 0.02f);
        textRect.anchorMax = new Vector2(0.975f, 0.985f);
        textRect.offsetMin = textRect.offsetMax = Vector2.zero;
        text = textObject.AddComponent<TextMeshProUGUI>();
        text.font = app.searchText.font;
        text.fontSharedMaterial = app.searchText.fontSharedMaterial;
        text.color = Color.white;
        text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableAutoSizing = false;
        // There is no wrapping here because Write already breaks lines at
        // TerminalCommands.Columns. Anything taller than the box is truncated.
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Truncate;
        text.richText = true;
        // Uses the same fractions as the text anchors: 0.985 minus 0.02 gives 0.965, and 0.975
        // minus 0.025 gives 0.95.
        float areaHeight = Math.Abs(canvas.rect.height) * 0.965f;
        float areaWidth = Math.Abs(canvas.rect.width) * 0.95f;
        if (areaHeight <= 0f || areaWidth <= 0f)
            throw new InvalidOperationException("Database screen has zero size.");
        // Chooses the smaller size that fits either limit. For a 1000x800 canvas, the area is
        // 950x772, so 772/24 is about 32.2 and 950/30.36 is about 31.3, and 31.3 wins.
        text.fontSize = Math.Min(areaHeight / 24f, areaWidth / 30.36f);
        // Runs after the font and size are set, because it measures the rendered line spacing.
        MeasureListingLines(areaHeight);

        // The originals are hidden only once the panel is fully built, so an exception above
        // leaves the game's screen visible.
        foreach (var item in originals) item.Item1.SetActive(false);
        foreach (var line in TerminalCommands.Banner(CityName(), "GOVERNMENT DATABASE")) Write(line);
        Write(new string('-', TerminalCommands.Columns));
        Write("SECURE SESSION ESTABLISHED");
        Write("Type HELP for commands. F8 restores the original screen.");
        Write("Up/Down: earlier commands. PageUp: scroll.");
        Write("");
        Render();
    }

    private void MeasureListingLines(float areaHeight)
    {
        // text is null after Forget.
        if (text == null) return;
        try
        {
            // Prefers the laid-out height of the text rect and falls back to the computed area
            // while layout has not happened yet.
            float fullHeight = text.rectTransform != null &&
                               text.rectTransform.rect.height > 0f
                ? Math.Abs(text.rectTransform.rect.height) : areaHeight;
            if (fullHeight <= 0f) return;

            // Measure the line spacing of six sample lines, then reserve two
            // lines for the blank line and the prompt.
            string original = text.text;
            text.text = string.Join("\n", Enumerable.Repeat("M", 6));
            text.ForceMeshUpdate();
            float spacing = text.preferredHeight / 6f;
            text.text = original;
            // Guards the division below. A bad measurement keeps the current listingLines.
            if (spacing <= 0f || float.IsNaN(spacing) || float.IsInfinity(spacing)) return;

            // For example, a height of 700 with a spacing of 30 gives floor(23.3) = 23, minus 2 is
            // 21, which is then clamped into the allowed range.
            int measured = (int)Math.Floor(fullHeight / spacing) - 2;
            listingLines = Math.Clamp(measured, TerminalCommands.ListingLines, TerminalCommands.MaximumListingLines);
        }
        catch (Exception ex)
        {
            Plugin.Logger?.LogWarning($"Line count measurement failed: {ex.Message}");
        }
    }

    private static string CityName()
    {
        // An empty name is used if city data is missing or throws.
        try { return CityData.Instance?.cityName ?? ""; }
        catch (Exception ex) { Plugin.Logger?.LogWarning($"City name unavailable: {ex.Message}"); return ""; }
    }

    /// <summary>
    /// Forget removes the window from Windows before ExitButton runs, and the closing flag ignores
    /// any later call on the same instance.
    /// </summary>
    private void Close()
    {
        if (closing) return;
        closing = true;
        Forget(app);
        app.ExitButton();
    }

    /// <summary>
    /// Returns true if any player-controlled terminal is being looked at or is the current or
    /// looked-at interactable. An exception on one window only skips that window.
    /// </summary>
    internal static bool CapturingInput()
    {
        foreach (var w in Windows.Values)
        {
            try
            {
                if (w.app != null && w.app.controller != null && w.app.controller.playerControlled &&
                    w.PlayerUsesScreen()) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// This is narrower than CapturingInput: only the view test counts, not the interactable state.
    /// </summary>
    internal static bool TypingAtScreen()
    {
        foreach (var w in Windows.Values)
        {
            try
            {
                if (w.app != null && w.app.controller != null && w.app.controller.playerControlled &&
                    w.LookingAtScreen()) return true;
            }
            catch { }
        }
        return false;
    }

    internal void Tick()
    {
        var controller = app.controller;
        if (controller == null || !controller.playerControlled) return;
        if (SessionData.Instance == null || !SessionData.Instance.play) return;
        // Keys are read only while the player controls the computer, the session is playing, and
        // the screen is in view.
        if (!LookingAtScreen()) return;

        // Returns at once because Restore has removed this window and destroyed its panel.
        if (Input.GetKeyDown(KeyCode.F8)) { Restore(app); return; }
        if (Input.GetKeyDown(KeyCode.UpArrow)) History(-1);
        if (Input.GetKeyDown(KeyCode.DownArrow)) History(1);
        // Stops at the oldest full page. With 100 output lines and 20 listing lines, scroll cannot
        // exceed 80, so 75 plus 10 becomes 80.
        if (Input.GetKeyDown(KeyCode.PageUp)) { scroll = Math.Min(Math.Max(0, output.Count - listingLines), scroll + 10); Render(); }
        if (Input.GetKeyDown(KeyCode.PageDown)) { scroll = Math.Max(0, scroll - 10); Render(); }
        // Ctrl+L clears the output only; the buffer and history stay.
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.L))
        {
            output.Clear(); scroll = 0;
            Render();
        }

        // inputString holds this frame's typed characters, including backspace and return. A
        // physical call also plays the key sound.
        Type(Input.inputString ?? "", physical: true);

        // Flips every half second by unscaled time. At t=1.3, 1.3*2 = 2.6 truncates to 2, which is
        // even, so the cursor shows. It redraws only on a change.
        bool blink = ((int)(Time.unscaledTime * 2f)) % 2 == 0;
        if (blink != cursor) { cursor = blink; Render(); }
    }

    /// <summary>
    /// Counts three cases as looking at the screen. The interaction controller's raycast hits the
    /// screen collider, or the looked-at interactable is this computer's, or a 3-unit camera ray
    /// hits the collider.
    /// </summary>
    private bool LookingAtScreen()
    {
        try
        {
            var col = app.controller?._screenCollider;
            if (col == null) return false;
            var hit = InteractionController.Instance?.playerCurrentRaycastHit;
            if (hit is { collider: not null } && hit.Value.collider == col) return true;
            if (InteractionController.Instance?.currentLookingAtInteractable == app.controller?.ic)
                return true;
            var camera = CameraController.Instance?.cam;
            if (camera == null) camera = Camera.main;
            if (camera == null) return false;
            var ray = new Ray(camera.transform.position, camera.transform.forward);
            return col.Raycast(ray, out _, 3f);
        }
        catch { return false; }
    }

    /// <summary>
    /// Also accepts the computer being the current interactable, even when the view tests fail.
    /// </summary>
    private bool PlayerUsesScreen()
    {
        if (LookingAtScreen()) return true;
        try
        {
            var interactable = app.controller?.ic;
            var interaction = InteractionController.Instance;
            return interactable != null && interaction != null &&
                (interaction.currentInteractable == interactable ||
                 interaction.currentLookingAtInteractable == interactable);
        }
        catch { return false; }
    }

    /// <summary>
    /// Plays the keyboard sound at the computer's world position. A failure is only logged.
    /// </summary>
    private void KeySound()
    {
        try
        {
            var interactable = app.controller?.ic?.interactable;
            var sound = AudioControls.Instance?.computerKeyboardKey;
            if (interactable == null || sound == null || AudioController.Instance == null) return;
            AudioController.Instance.PlayWorldOneShot(
                sound,
                (Actor)Player.Instance,
                interactable.node,
                interactable.wPos);
        }
        catch (Exception ex)
        {
            Plugin.Logger?.LogWarning($"Key sound failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles characters in order, so "ab\b\n" submits "a". Printable characters past
    /// MaximumCommandLength are dropped, and the label redraws once at the end.
    /// </summary>
    internal void Type(string value, bool physical = false)
    {
        if (physical && value.Length > 0) KeySound();
        foreach (char c in value)
        {
            if (c == '\b') Backspace();
            else if (c == '\n' || c == '\r') Submit();
            else if (!char.IsControl(c) && buffer.Length < TerminalCommands.MaximumCommandLength) buffer += c;
        }
        Render();
    }

    internal void Backspace()
    {
        // Drops the last character. On an empty buffer it only redraws.
        if (buffer.Length > 0) buffer = buffer[..^1];
        Render();
    }

    /// <summary>
    /// delta -1 goes earlier. With history [a, b] and the index at 2, Up saves the draft and shows
    /// "b", Up again shows "a", and two Downs return to index 2 and the draft. The clamp holds both
    /// ends.
    /// </summary>
    private void History(int delta)
    {
        if (history.Count == 0) return;
        if (historyIndex == history.Count) draft = buffer;
        historyIndex = Math.Clamp(historyIndex + delta, 0, history.Count);
        buffer = historyIndex == history.Count ? draft : history[historyIndex];
        Render();
    }

    private void Submit()
    {
        // A blank line resets the buffer and scroll, but is neither echoed nor stored in history.
        string raw = buffer.Trim();
        buffer = "";
        scroll = 0;
        if (raw.Length == 0) return;
        Write("GOV> " + raw);
        history.Add(raw);
        // Drops the oldest command once more than 100 are stored.
        if (history.Count > 100) history.RemoveAt(0);
        // Any submission ends history browsing.
        historyIndex = history.Count;
        draft = "";
        var command = TerminalCommands.Parse(raw);
        // Any other command abandons a pending SIFTHELP page. NEXT/PREV
        // page the SIFTHELP text only while a SIFTHELP page is open.
        if (command.Verb != "next" && command.Verb != "prev") siftHelpPage = null;
        switch (command.Verb)
        {
            case "help": foreach (var l in TerminalCommands.Help) Write(l); break;
            case "sift": Sift(command.Argument); break;
            case "sifthelp": SiftUsage(); break;
            case "search": Search(command.Argument); break;
            case "show":
            case "open": Open(command.Argument); break;
            case "print": Print(); break;
            case "next":
                if (siftHelpPage.HasValue) SiftUsage(siftHelpPage.Value + 1);
                else { page = Math.Min(TerminalCommands.PageCount(matches.Count) - 1, page + 1); Results(); }
                break;
            case "prev":
                if (siftHelpPage.HasValue) SiftUsage(siftHelpPage.Value - 1);
                else { page = Math.Max(0, page - 1); Results(); }
                break;
            case "clear": output.Clear(); break;
            // olddb and quit return before the trailing blank line, because their window has been
            // removed.
            case "olddb": Restore(app); return;
            case "showall": ShowAll(); break;
            case "quit": Close(); return;
            default: Write("UNKNOWN COMMAND. Type HELP."); break;
        }
        // Adds one blank line after every command's output.
        Write("");
    }

    /// <summary>
    /// Runs the game's own search: it resets the list options, sets the uppercased query, calls
    /// UpdateSearch, then keeps each distinct non-player human with an evidence entry, in list
    /// order.
    /// </summary>
    private void Search(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) { Write("USAGE: SEARCH <name>"); return; }
        matches.Clear(); selected = null; page = 0; app.selectedHuman = null;
        // Reuse the game's own search.
        if (app.list != null) app.list.allOptions = new();
        app.searchString = query.ToUpperInvariant();
        app.UpdateSearch();
        var options = app.list?.allOptions;
        if (options != null)
            for (int i = 0; i < options.Count; i++)
                if (options[i].human != null && !options[i].human.isPlayer &&
                    options[i].human.evidenceEntry != null && !matches.Contains(options[i].human))
                    matches.Add(options[i].human);
        // Hides the original children again once the game's search has run, so only the terminal
        // stays in view.
        foreach (var item in originals) if (item.Item1 != null) item.Item1.SetActive(false);
        // AutoOpenIndex returns a zero-based index, and Open wants the 1-based number, so a result
        // of 0 opens "1". A negative result lists the matches instead.
        int auto = TerminalCommands.AutoOpenIndex(matches.Select(h => h.GetCitizenName()).ToArray(), query);
        if (auto >= 0) Open((auto + 1).ToString());
        else { Results(); if (matches.Count > 1) Write("Multiple matches. Use OPEN <number> or SEARCH <full name>."); }
    }

    /// <summary>
    /// Lists every non-player citizen with an evidence entry from the city directory, without
    /// duplicates, sorted by name ignoring case.
    /// </summary>
    private void ShowAll()
    {
        var directory = CityData.Instance?.citizenDirectory;
        if (directory == null) { Write("Citizen directory unavailable."); return; }
        matches.Clear(); selected = null; page = 0; app.selectedHuman = null;
        for (int i = 0; i < directory.Count; i++)
        {
            var human = directory[i];
            if (human != null && !human.isPlayer && human.evidenceEntry != null && !matches.Contains(human))
                matches.Add(human);
        }
        matches.Sort((a, b) => string.Compare(a.GetCitizenName(), b.GetCitizenName(), StringComparison.OrdinalIgnoreCase));
        Write("SHOWALL");
        Results();
        if (matches.Count > 0) Write("Use OPEN <number> to view a record. NEXT/PREV to page.");
    }

    private void SiftUsage(int requestedPage = 0)
    {
        // The blank line written after every command takes one listing line too.
        if (TerminalCommands.SiftHelp.Length < listingLines)
        {
            siftHelpPage = null;
            foreach (var line in TerminalCommands.SiftHelp) Write(line);
            return;
        }
        // One line of each page is used by the page header and one by the blank line after it. With
        // listingLines 12, each page holds 10 help lines, so page 3 shows help lines 21 to 30.
        int contentLines = Math.Max(1, listingLines - 2);
        int pages = TerminalCommands.ListingPages(TerminalCommands.SiftHelp.Length, contentLines);
        // Clamping keeps PREV on page 0 and NEXT on the last page.
        int safePage = Math.Clamp(requestedPage, 0, pages - 1);
        siftHelpPage = safePage;
        Write($"SIFT HELP {safePage + 1}/{pages} (NEXT/PREV)");
        foreach (var line in TerminalCommands.SiftHelp.Skip(safePage * contentLines).Take(contentLines))
            Write(line);
    }

    /// <summary>
    /// On a parse failure it shows the error and the help. Otherwise a citizen matches only if
    /// every filter matches its profile. A citizen that throws is logged and left out.
    /// </summary>
    private void Sift(string argument)
    {
        var filters = TerminalCommands.ParseFilters(argument, out string error);
        if (filters == null) { Write(error); SiftUsage(); return; }
        var directory = CityData.Instance?.citizenDirectory;
        if (directory == null) { Write("Citizen directory unavailable."); return; }
        matches.Clear(); selected = null; page = 0; app.selectedHuman = null;
        for (int i = 0; i < directory.Count; i++)
        {
            var human = directory[i];
            try
            {
                if (human == null || human.isPlayer || human.evidenceEntry == null) continue;
                // Blood type is generated lazily; generate it only when
                // filtering by blood.
                if (filters.Any(f => f.Item1 == "blood") && human.bloodType == Human.BloodType.none)
                    human.GenerateBloodType();
                var profile = Profile(human);
                if (filters.All(f => TerminalCommands.Matches(profile, f.Item1, f.Item2))) matches.Add(human);
            }
            catch (Exception ex) { Plugin.Logger?.LogWarning($"Filter skipped a citizen: {ex.Message}"); }
        }
        matches.Sort((a, b) => string.Compare(a.GetCitizenName(), b.GetCitizenName(), StringComparison.OrdinalIgnoreCase));
        // Echoes the filters as KEY=value, joined by commas.
        Write("SIFT: " + string.Join(", ", filters.Select(f => f.Item1.ToUpperInvariant() + "=" + f.Item2)));
        Results();
        if (matches.Count > 0) Write("Use OPEN <number> to view a record. NEXT/PREV to page.");
    }

    /// <summary>
    /// Builds a flat map of lowercase keys to strings for filter matching. Add stores "" when a
    /// getter throws or returns null, so one bad field fails only that filter.
    /// </summary>
    private static Dictionary<string, string> Profile(Human h)
    {
        var profile = new Dictionary<string, string>();
        var d = h.descriptors;
        void Add(string key, Func<string> get) { try { profile[key] = get() ?? ""; } catch { profile[key] = ""; } }
        bool HasFeature(Descriptors.FacialFeature feature)
        {
            var features = d.facialFeatures;
            if (features == null) return false;
            for (int i = 0; i < features.Count; i++)
                if (features[i].feature == feature) return true;
            return false;
        }
        Add("name", () => h.GetCitizenName());
        Add("first", () => h.firstName);
        Add("last", () => h.surName);
        Add("gender", () => TerminalCommands.Label(h.gender.ToString()));
        Add("eyes", () => TerminalCommands.Label(d.eyeColour.ToString(), "Eyes"));
        // Rounds to a whole centimetre with Math.Round's default to-even rule, so 172.6 gives
        // "173" and 172.5 gives "172".
        Add("height", () => Math.Round((double)d.heightCM).ToString(CultureInfo.InvariantCulture));
        Add("heightclass", () => TerminalCommands.Label(d.height.ToString()));
        Add("shoe", () => Convert.ToDouble(d.shoeSize).ToString(CultureInfo.InvariantCulture));
        Add("hair", () => TerminalCommands.Label(d.hairColourCategory.ToString()));
        Add("hairstyle", () => TerminalCommands.Label(d.hairType.ToString()));
        Add("glasses", () => HasFeature(Descriptors.FacialFeature.wearingGlasses) ? "yes" : "no");
        // Either facial hair or sideburns counts as yes.
        Add("facialhair", () => HasFeature(Descriptors.FacialFeature.facialHair) || HasFeature(Descriptors.FacialFeature.sideburns) ? "yes" : "no");
        // Citizens without a job have a salary of "0".
        Add("salary", () => h.job == null ? "0" : Math.Round((double)h.job.salary).ToString(CultureInfo.InvariantCulture));
        Add("build", () => TerminalCommands.Label(d.build.ToString()));
        Add("age", () => h.GetAge().ToString(CultureInfo.InvariantCulture));
        // Stays empty if no blood type has been generated. Sift generates one first when a blood
        // filter is present.
        Add("blood", () => h.bloodType == Human.BloodType.none ? "" : TerminalCommands.BloodType(h.bloodType.ToString()));
        Add("job", () => h.job == null ? "Unemployed" : h.job.name);
        Add("address", () => h.home == null ? "" : h.home.name);
        // Empty until Reveal has assigned a fingerprint loop.
        Add("fingerprint", () => h.fingerprintLoop >= 0 ? TerminalCommands.PrintIdentifier(h.fingerprintLoop) : "");
        return profile;
    }

    /// <summary>
    /// Lists only the current page, numbered from 1 across all pages and right-aligned in four
    /// columns.
    /// </summary>
    private void Results()
    {
        Write($"{matches.Count} RECORD(S) / PAGE {page + 1} OF {TerminalCommands.PageCount(matches.Count)}");
        int start = page * TerminalCommands.ResultsPerPage;
        for (int i = start; i < Math.Min(start + TerminalCommands.ResultsPerPage, matches.Count); i++) Write($"{i + 1,4}  {matches[i].GetCitizenName()}");
        if (matches.Count == 0) Write("No records returned by database.");
    }

    /// <summary>
    /// Each field goes through Safe, so a blank or throwing value prints as Unknown instead of
    /// aborting the record.
    /// </summary>
    private void Open(string argument)
    {
        string Safe(Func<string> get)
        {
            try { var value = get(); return string.IsNullOrWhiteSpace(value) ? "Unknown" : value; }
            catch { return "Unknown"; }
        }
        // Accepts only an integer from 1 to the number of matches.
        if (!int.TryParse(argument, out int number) || number < 1 || number > matches.Count)
        { Write("USAGE: OPEN <number from the last search>"); return; }
        selected = matches[number - 1];
        app.selectedHuman = selected;
        Write("RECORD / " + selected.GetCitizenName());
        // Runs before the fields are written, so blood type and fingerprint exist by the time they
        // print.
        Reveal(selected);
        var d = selected.descriptors;
        Write("Name:          " + Safe(() => selected.GetCitizenName()));
        Write("Date of Birth: " + Safe(() => selected.birthday));
        Write("Gender:        " + Safe(() => TerminalCommands.Label(selected.gender.ToString())));
        Write("Eyes:          " + Safe(() => TerminalCommands.Label(d.eyeColour.ToString(), "Eyes")));
        Write("Height:        " + Safe(() => $"{Math.Round((double)d.heightCM)} cm ({TerminalCommands.Label(d.height.ToString())})"));
        // This is not wrapped in Safe; Reveal has already tried to assign a loop.
        Write("Fingerprint:   " + TerminalCommands.PrintIdentifier(selected.fingerprintLoop));
        Write("Shoe Size:     " + Safe(() => d.shoeSize.ToString()));
        Write("Blood Type:    " + Safe(() => TerminalCommands.BloodType(selected.bloodType.ToString())));
        Write("Address:       " + Safe(() => selected.home != null ? selected.home.name : "No fixed address"));
        Write("Job Title:     " + Safe(() => selected.job != null ? selected.job.name : "Unemployed"));
    }

    /// <summary>
    /// Fills in lazy data and shares the record with the game's evidence, logging instead of
    /// throwing on failure.
    /// </summary>
    private static void Reveal(Human human)
    {
        try
        {
            if (human.bloodType == Human.BloodType.none)
            {
                // Blood type is lazy-generated; generate it for anyone being
                // printed or opened.
                try { human.GenerateBloodType(); }
                catch (Exception ex) { Plugin.Logger?.LogWarning($"Blood type generation failed: {ex.Message}"); }
            }
            if (human.fingerprintLoop < 0 && GameplayController.Instance != null)
            {
                // Takes the game's next loop number, starting from 0 if it is negative, and
                // advances it. A counter of 5 gives this citizen 5 and leaves 6.
                var next = Math.Max(0, GameplayController.Instance.printsLetterLoop);
                human.fingerprintLoop = next;
                GameplayController.Instance.printsLetterLoop = next + 1;
            }
            var evidence = human.evidenceEntry;
            if (evidence == null) return;
            foreach (var key in RevealedKeys) evidence.MergeDataKeys(Evidence.DataKey.photo, key);
        }
        catch (Exception ex) { Plugin.Logger?.LogWarning($"Record reveal failed: {ex.Message}"); }
    }

    private void Print()
    {
        if (selected == null) { Write("No selected record. Use SEARCH, then OPEN <number>."); return; }
        var controller = app.controller;
        // Refuses while the printer timer runs or a printed document is still waiting.
        if (controller == null || controller.printTimer > 0f || controller.printedDocument != null)
        { Write("PRINTER BUSY. Collect the previous document first."); return; }
        Reveal(selected);
        app.selectedHuman = selected;
        // Sets selectedHuman first, so the game's print entry prints this record.
        app.OnPrintEntry();
        Write("Print request sent.");
    }

    private void Write(string message)
    {
        // Keeps only the newest 500 lines, so 503 lines lose the first 3.
        output.AddRange(TerminalCommands.Wrap(message, TerminalCommands.Columns));
        if (output.Count > 500) output.RemoveRange(0, output.Count - 500);
    }

    private void Render()
    {
        if (text == null) return;
        string prompt = buffer.Length <= 39 ? buffer : buffer[^39..];
        int end = Math.Max(0, output.Count - scroll);
        int start = Math.Max(0, end - listingLines);
        string listing = string.Join("\n", output.Skip(start).Take(end - start));
        string body = listing + "\n\nGOV> " + prompt + (cursor ? "_" : " ");
        // Angle brackets would otherwise be read as rich-text tags.
        body = body.Replace("<", "‹").Replace(">", "›");
        // The mspace tag makes every character the same width so columns line up.
        text.text = "<mspace=0.65em>" + body + "</mspace>";
    }

    /// <summary>
    /// Unregisters the window, restores each child's saved active state, destroys the panel, and
    /// clears and refreshes the game's search and selection.
    /// </summary>
    internal static void Restore(DatabaseApp app)
    {
        var window = Find(app);
        if (window == null) return;
        Windows.Remove(app.GetInstanceID());
        foreach (var pair in window.originals) if (pair.Item1 != null) pair.Item1.SetActive(pair.Item2);
        if (window.panel != null) UnityEngine.Object.Destroy(window.panel);
        app.searchString = "";
        app.selectedHuman = null;
        try { app.UpdateSearch(); app.UpdateSelected(); }
        catch (Exception ex) { Plugin.Logger?.LogWarning($"Original database refresh failed: {ex.Message}"); }
    }

    /// <summary>
    /// Drops the panel without reactivating the original children. The null text makes any later
    /// Render on this instance do nothing.
    /// </summary>
    internal static void Forget(DatabaseApp app)
    {
        var window = Find(app);
        if (window == null) return;
        Windows.Remove(app.GetInstanceID());
        if (window.panel != null) UnityEngine.Object.Destroy(window.panel);
        window.panel = null;
        window.text = null;
    }

    internal static void RestoreAll()
    {
        // Iterates over a copy because Restore removes entries from Windows.
        foreach (var window in Windows.Values.ToArray()) Restore(window.app);
    }
}
