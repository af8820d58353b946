using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    // Unlocks the game's built-in developer commands for admins.
    //
    // When cheats are switched on locally and the local player is an admin
    // or the host of the connected server, IsCheatsEnabled() reports true:
    //
    //   - admins:     every command
    //   - non-admins: unchanged - same vanilla restrictions either way
    //
    // Admin status is never read from our own files:
    // ZNet.LocalPlayerIsAdminOrHost() asks the game.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.IsCheatsEnabled))]
    internal static class Terminal_IsCheatsEnabled_Patch
    {
        private static bool _announced;

        /// <summary>
        /// Only turns false into true: a true result is never touched, and nothing happens unless
        /// Enabled is on and cheats are on locally.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (__result || !HighseatPlugin.Enabled.Value || !Terminal.m_cheat)
            {
                return;
            }

            ZNet net = ZNet.instance;
            if (net == null || !net.LocalPlayerIsAdminOrHost())
            {
                return;
            }

            __result = true;

            if (!_announced)
            {
                _announced = true;
                HighseatPlugin.Log.LogInfo("Dev commands unlocked: local player is an admin on this server.");
            }
        }
    }

    // A local command that was refused is admitted for an admin or host,
    // mirroring the cheats gate above. Remote commands keep their own rule.
    [HarmonyPatch(typeof(Terminal.ConsoleCommand), nameof(Terminal.ConsoleCommand.IsValid))]
    internal static class ConsoleCommand_IsValid_Patch
    {
        private static void Postfix(Terminal.ConsoleCommand __instance, ref bool __result)
        {
            if (__result || !HighseatPlugin.Enabled.Value)
            {
                return;
            }

            // A cheat command still needs local cheats switched on; the admin check does not get
            // past that.
            if (__instance.IsCheat && !Terminal.m_cheat)
            {
                return;
            }

            if (__instance.RemoteCommand)
            {
                return;
            }

            ZNet net = ZNet.instance;
            if (net == null || !net.LocalPlayerIsAdminOrHost())
            {
                return;
            }

            __result = true;
        }
    }

    // While the panel is open the player controller takes no input and
    // behaves as if a menu were open.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput), new Type[] { typeof(bool) })]
    internal static class PlayerController_TakeInput_Patch
    {
        // Forces false only while the panel is open; otherwise the game's own answer is left
        // unchanged.
        private static void Postfix(ref bool __result)
        {
            if (HighseatPanel.IsOpen)
            {
                __result = false;
            }
        }
    }
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.InInventoryEtc))]
    internal static class PlayerController_InInventoryEtc_Patch
    {
        /// <summary>
        /// Reporting an inventory-style menu keeps the game treating the player as busy while the
        /// panel is open.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (HighseatPanel.IsOpen)
            {
                __result = true;
            }
        }
    }

    // The scroll wheel stays with the panel while it is open.
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        private static void Postfix(ref float __result)
        {
            if (HighseatPanel.IsOpen)
            {
                __result = 0f;
            }
        }
    }

    // ---------------------------------------------------------------------
    // The panel owns input while it is open.
    //
    // When HighseatPanel.BlocksGameInput is true, the postfixes below turn a
    // true key or button read through ZInput into a false, so the game does
    // not react to what is typed into the panel.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown), new Type[] { typeof(KeyCode), typeof(bool) })]
    internal static class ZInput_GetKeyDown_Patch
    {
        // Only a true result is changed, so these reads can make the game miss input but never
        // invent it.
        private static void Postfix(ref bool __result)
        {
            if (__result && HighseatPanel.BlocksGameInput)
            {
                __result = false;
            }
        }
    }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new Type[] { typeof(string) })]
    internal static class ZInput_GetButtonDown_Patch
    {
        private static void Postfix(ref bool __result)
        {
            if (__result && HighseatPanel.BlocksGameInput)
            {
                __result = false;
            }
        }
    }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKey), new Type[] { typeof(KeyCode), typeof(bool) })]
    internal static class ZInput_GetKey_Patch
    {
        private static void Postfix(ref bool __result)
        {
            if (__result && HighseatPanel.BlocksGameInput)
            {
                __result = false;
            }
        }
    }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), new Type[] { typeof(string) })]
    internal static class ZInput_GetButton_Patch
    {
        private static void Postfix(ref bool __result)
        {
            if (__result && HighseatPanel.BlocksGameInput)
            {
                __result = false;
            }
        }
    }

    // The console overlay stack.
    //
    // (a) With VanillaConsole on, the built-in console is always enabled;
    //     otherwise it is off while the panel owns the console key.
    [HarmonyPatch(typeof(Console), nameof(Console.IsConsoleEnabled))]
    internal static class Console_IsConsoleEnabled_Patch
    {
        private static void Postfix(ref bool __result)
        {
            // VanillaConsole takes precedence: when it is on, the console stays enabled even while
            // the panel owns the key.
            if (HighseatPlugin.VanillaConsole.Value)
            {
                __result = true;
                return;
            }
            if (HighseatPanel.OwnsConsoleKey)
            {
                __result = false;
            }
        }
    }

    // (b) Everything the terminal prints is mirrored into the panel.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString), new Type[] { typeof(string) })]
    internal static class Terminal_AddString_Patch
    {
        private static void Postfix(string text)
        {
            ConsoleMirror.Add(text);
        }
    }

    // (c) The player takes no input while the panel is open.
    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    internal static class Player_TakeInput_Patch
    {
        private static void Postfix(ref bool __result)
        {
            if (HighseatPanel.IsOpen)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(ZCursor), nameof(ZCursor.LockState), MethodType.Setter)]
    internal static class ZCursor_LockState_Patch
    {
        /// <summary>
        /// A prefix rewrites the value before the setter runs, so the game cannot lock the cursor
        /// while the panel is open.
        /// </summary>
        private static void Prefix(ref CursorLockMode value)
        {
            if (HighseatPanel.IsOpen)
            {
                value = CursorLockMode.None;
            }
        }
    }

    [HarmonyPatch(typeof(ZCursor), nameof(ZCursor.SetVisible))]
    internal static class ZCursor_SetVisible_Patch
    {
        /// <summary>
        /// Runs after the game's own call, so the game hiding the cursor is undone while the panel
        /// is open.
        /// </summary>
        private static void Postfix()
        {
            if (HighseatPanel.IsOpen)
            {
                Cursor.visible = true;
            }
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class HighseatPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "bratavik.valheim.highseat";
        public const string PluginName = "Highseat";
        public const string PluginVersion = "0.15.1";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> VanillaConsole;
        internal static ConfigEntry<bool> AutoDevCommands;
        internal static ConfigEntry<KeyboardShortcut> PanelHotkey;
        internal static ConfigEntry<bool> NoWeatherDamage;

        // Window geometry, persisted so the panel comes back where you left it.
        internal static ConfigEntry<float> WindowX;
        internal static ConfigEntry<float> WindowY;
        internal static ConfigEntry<float> WindowW;
        internal static ConfigEntry<float> WindowH;

        private Harmony _harmony;
        private HighseatPanel _panel;

        // Whether a world scene was loaded last frame, so the map teleport is
        // registered once per world load and per-world state is reset on
        // leaving it.
        private bool _sceneWasLoaded;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Unlock devcommands when the local player is an admin on the connected server. "
                + "Turn off to restore vanilla behaviour without uninstalling.");
            PanelHotkey = Config.Bind("General", "PanelHotkey",
                new KeyboardShortcut(KeyCode.F5),
                "Key that opens the Highseat panel. Non-admins cannot open it at all.");
            AutoDevCommands = Config.Bind("General", "AutoEnableDevCommands", true,
                "Turn devcommands on automatically when the panel opens, if you are an admin.");
            VanillaConsole = Config.Bind("General", "VanillaConsoleOnHotkey", false,
                "Also open Valheim's built-in text console on the same key. "
                + "Off by default so the key opens only the panel.");
            NoWeatherDamage = Config.Bind("Cheats", "NoWeatherDamage", false,
                "Structures take no damage from rain, ash rain or heavy snow. Weather only: "
                + "unsupported pieces still collapse, lava still destroys, and raids still do their damage.");

            WindowX = Config.Bind("Window", "X", 120f, "Panel position, saved automatically.");
            WindowY = Config.Bind("Window", "Y", 70f, "Panel position, saved automatically.");
            WindowW = Config.Bind("Window", "Width", 1360f, "Panel size, saved automatically.");
            WindowH = Config.Bind("Window", "Height", 880f, "Panel size, saved automatically.");

            _panel = new HighseatPanel();

            _harmony = new Harmony(PluginGuid);
            // Patches every HarmonyPatch class in this assembly, including those in other files;
            // OnDestroy undoes all of them together.
            _harmony.PatchAll(typeof(HighseatPlugin).Assembly);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded. Press " + PanelHotkey.Value.MainKey + " in game to open the panel.");
        }

        private void Update()
        {
            // Panel input and grant ticks run every frame, before scene changes are handled.
            _panel.Update();
            Grants.Tick();
            // A ZNetScene instance stands for a loaded world; the two edges below run once on
            // entering and once on leaving.
            bool sceneLoaded = ZNetScene.instance != null;
            if (!_sceneWasLoaded && sceneLoaded)
            {
                MapTeleport.RegisterRpc();
            }
            if (_sceneWasLoaded && !sceneLoaded)
            {
                Catalog.Reset();
                Grants.Reset();
                MapTeleport.Close();
                HighseatPanel.ForgetBrokenTabs();
            }
            _sceneWasLoaded = sceneLoaded;
        }

        private void LateUpdate()
        {
            if (HighseatPanel.IsOpen)
            {
                _panel.HoldCursor();
            }
        }

        private void OnGUI()
        {
            _panel.Draw();
            MapTeleport.Draw();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(PluginGuid);
        }
    }
}
