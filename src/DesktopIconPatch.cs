/*
 * Replaces the desktop icon of any app preset whose content holds a DatabaseApp for a pool the
 * terminal takes over, using a PNG embedded in this assembly. The sprite is decoded once and
 * cached in a static field shared by every icon. Any exception is logged as a warning and leaves
 * the icon as it was.
 */
using System;
using System.IO;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace GovernmentTerminal;

[HarmonyPatch(typeof(DesktopIconController), nameof(DesktopIconController.Setup))]
internal static class DesktopIconPatch
{
    /// <summary>
    /// Stays null until a decode succeeds, so a failed load is tried again on the next Setup.
    /// </summary>
    private static Sprite sprite;

    /// <summary>
    /// __1 is Harmony's name for Setup's second argument, the preset being set up.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(DesktopIconController __instance, CruncherAppPreset __1)
    {
        if (Plugin.Enabled?.Value != true || __instance == null || __instance.icon == null) return;
        try
        {
            if (!IsGovernmentDatabase(__1)) return;
            Sprite image = Load();
            if (image == null) return;
            __instance.icon.sprite = image;
            __instance.icon.preserveAspect = true;
        }
        catch (Exception error)
        {
            Plugin.Logger?.LogWarning($"Terminal desktop icon not applied: {error.Message}");
        }
    }

    private static bool IsGovernmentDatabase(CruncherAppPreset preset)
    {
        if (preset == null || preset.appContent == null) return false;
        foreach (GameObject app in preset.appContent)
        {
            if (app == null) continue;
            // Passing true also searches inactive children, so a DatabaseApp on a disabled object
            // still marks the preset.
            DatabaseApp database = app.GetComponentInChildren<DatabaseApp>(true);
            if (database != null && TerminalCommands.ReplacesPool((int)database.citizenPool)) return true;
        }
        return false;
    }

    private static Sprite Load()
    {
        if (sprite != null) return sprite;
        using Stream stream = typeof(DesktopIconPatch).Assembly.GetManifestResourceStream("GovernmentTerminal.TerminalIcon.png");
        if (stream == null) { Plugin.Logger?.LogWarning("Terminal icon resource missing."); return null; }
        using MemoryStream memory = new MemoryStream();
        stream.CopyTo(memory);
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's own
        // dimensions.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        if (!ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(memory.ToArray()), false)) return null;
        // Only the static field refers to the texture and sprite, so this flag keeps Unity's
        // unused-asset cleanup from unloading them.
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}
