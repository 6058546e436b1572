/*
 * Registers the plugin with BepInEx, binds the Enabled setting and applies every Harmony patch in
 * the assembly. The DatabaseApp patches give a window for a replaced pool a terminal on setup, let
 * the terminal drive it each Update, and forget it on destroy. While a terminal is attached, key
 * and backspace presses go to it instead of the game's handlers, and some game hotkeys are held
 * back while it takes input. Enabled is read on each call, so switching it off restores an open
 * terminal window on its next Update.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace GovernmentTerminal;

[BepInPlugin(Id, "Government Terminal", "0.6.7")]
public sealed class Plugin : BasePlugin
{
    public const string Id = "plugins.governmentterminal";
    /// <summary>
    /// Static so the static patch classes can reach them; both stay null until Load runs, which is
    /// why callers use ?. and compare the value with true.
    /// </summary>
    internal static ManualLogSource Logger;
    internal static ConfigEntry<bool> Enabled;
    private Harmony harmony;

    public override void Load()
    {
        Logger = Log;
        Enabled = Config.Bind("General", "Enabled", true, "Replace only the Government Database with a keyboard terminal. F8 restores its original interface for the current window.");
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("Government Terminal 0.6.7 loaded; full-display terminal compiled against supplied 42.04 interop.");
    }

    public override bool Unload()
    {
        // Windows are restored while the patches are still applied, before UnpatchSelf removes the
        // prefixes that route their Update and input to the terminal.
        TerminalWindow.RestoreAll();
        harmony?.UnpatchSelf();
        return true;
    }
}

[HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.OnSetup))]
internal static class SetupPatch
{
    [HarmonyPostfix]
    private static void Postfix(DatabaseApp __instance)
    {
        if (Plugin.Enabled?.Value != true || !TerminalCommands.ReplacesPool((int)__instance.citizenPool)) return;
        try { TerminalWindow.Attach(__instance); }
        catch (System.Exception error)
        {
            // Restore returns the window to its original interface so a failed Attach does not
            // leave it driven by the terminal.
            TerminalWindow.Restore(__instance);
            Plugin.Logger?.LogError($"Terminal setup failed; original database retained: {error}");
        }
    }
}

[HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.Update))]
internal static class UpdatePatch
{
    [HarmonyPrefix]
    private static bool Prefix(DatabaseApp __instance)
    {
        TerminalWindow terminal = TerminalWindow.Find(__instance);
        if (terminal == null) return true;
        if (Plugin.Enabled?.Value != true) { TerminalWindow.Restore(__instance); return true; }
        // Returning false skips the game's Update while the terminal stays attached; if the window
        // is no longer found after Tick, the original Update runs in that same frame.
        try { terminal.Tick(); return TerminalWindow.Find(__instance) == null; }
        catch (System.Exception error)
        {
            TerminalWindow.Restore(__instance);
            Plugin.Logger?.LogError($"Terminal failed; original database restored: {error}");
            return true;
        }
    }
}

[HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.OnDestroy))]
internal static class DestroyPatch
{
    [HarmonyPrefix]
    private static void Prefix(DatabaseApp __instance) => TerminalWindow.Forget(__instance);
}

// For terminal windows, typed keys and backspace go to the terminal instead of the original handlers.
[HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.KeyboardButton))]
internal static class KeyboardPatch
{
    [HarmonyPrefix]
    private static bool Prefix(DatabaseApp __instance, string __0)
    {
        TerminalWindow terminal = TerminalWindow.Find(__instance);
        if (terminal == null) return true;
        terminal.Type(__0, false);
        return false;
    }
}

[HarmonyPatch(typeof(DatabaseApp), nameof(DatabaseApp.BackspaceButton))]
internal static class BackspacePatch
{
    [HarmonyPrefix]
    private static bool Prefix(DatabaseApp __instance)
    {
        TerminalWindow terminal = TerminalWindow.Find(__instance);
        if (terminal == null) return true;
        terminal.Backspace();
        return false;
    }
}

// While the terminal takes typed input, the game's slot selection, case board and weapon wheel hotkeys are ignored.
[HarmonyPatch(typeof(BioScreenController), nameof(BioScreenController.SelectSlot))]
internal static class SlotHotkeyPatch
{
    [HarmonyPrefix]
    private static bool Prefix() => !TerminalWindow.CapturingInput();
}

[HarmonyPatch(typeof(SessionData), nameof(SessionData.PauseGame))]
internal static class CaseBoardHotkeyPatch
{
    /// <summary>
    /// Only the desktop-mode pause is held back while typing; any other pause goes through.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(bool openDesktopMode) => !openDesktopMode || !TerminalWindow.TypingAtScreen();
}

[HarmonyPatch(typeof(BioScreenController), nameof(BioScreenController.SetInventoryOpen))]
internal static class WeaponWheelHotkeyPatch
{
    /// <summary>
    /// Closing the inventory always proceeds; only opening it is blocked while typing at the
    /// screen.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(bool val) => !val || !TerminalWindow.TypingAtScreen();
}
