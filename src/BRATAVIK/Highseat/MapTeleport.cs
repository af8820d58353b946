/*
 * Gives admins a right-click menu on the large world map that teleports themselves, or another
 * player, to the clicked point. A Harmony prefix on the map's pin-removal handler calls OpenAt
 * when no pin is under the cursor, storing the GUI position and world destination in static
 * fields. Draw, run from an IMGUI pass, then renders the Root or Players page until a choice, a
 * stray press, Escape, leaving the large map or losing admin closes it. Moving another player goes
 * out as a routed RPC to every peer, and a receiving client acts only if it is the named target
 * and the routing peer is on its own admin list. Receive is hooked only after RegisterRpc has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using BRATAVIK.Shared;



namespace BRATAVIK.Highseat
{
    /// Right-click any point on the world map for "Teleport here"
    /// / "Teleport player here". Drawn as a plain IMGUI panel.
    internal static class MapTeleport
    {
        // The payload carries the sender, the target and the destination.
        private const string RpcName = "Highseat_TeleportTo_v2";

        /// <summary>
        /// Closed hides the menu, Root offers the two actions, and Players lists the targets read
        /// by RefreshTargets.
        /// </summary>
        private enum Page { Closed, Root, Players }

        private static Page _page = Page.Closed;
        private static Vector2 _screen;            // GUI space (top-left origin)
        private static Vector3 _destination;
        private static Vector2 _scroll;
        private static readonly List<Target> _targets = new List<Target>();

        internal static bool IsOpen { get { return _page != Page.Closed; } }

        private struct Target { public string Name; public string Id; }

        // ----------------------------------------------------------- life cycle

        internal static void Close()
        {
            _page = Page.Closed;
        }

        internal static void OpenAt(Vector3 pointer, Vector3 world)
        {
            _page = Page.Root;
            // Converts the pointer from bottom-left screen space to top-left GUI space, e.g. a
            // screen 1080 high with the pointer at y 900 gives GUI y 180.
            _screen = new Vector2(pointer.x, Screen.height - pointer.y);
            _destination = world;
            _scroll = Vector2.zero;
        }

        // ------------------------------------------------------------- drawing

        internal static void Draw()
        {
            if (_page == Page.Closed) { return; }
            // Close when the large map is gone or the player is no longer an admin.
            if (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large
                || !Admin.IsAdmin)
            {
                Close();
                return;
            }
            Theme.EnsureBuilt();

            if (_page == Page.Root) { DrawRoot(); } else { DrawPlayers(); }

            Event ev = Event.current;
            // GUI.Button consumes a press that lands on an item, so only presses elsewhere reach
            // this check and close the menu.
            if (ev.type == EventType.MouseDown || (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape))
            {
                Close();
            }
        }

        private static void DrawRoot()
        {
            // The 72px height fits two 30px items stacked from 6px below the top edge.
            Rect win = Fit(new Rect(_screen.x, _screen.y, 210f, 72f));
            Slab(win);
            float y = win.y + 6f;
            if (Item(new Rect(win.x + 5f, y, 200f, 30f), "Teleport Here"))
            {
                TeleportSelf(_destination);
                Close();
                return;
            }
            y += 30f;
            if (Item(new Rect(win.x + 5f, y, 200f, 30f), "Teleport Player Here"))
            {
                RefreshTargets();
                _page = Page.Players;
                _scroll = Vector2.zero;
            }
        }

        private static void DrawPlayers()
        {
            // Rows are 28px and the list is capped at 200px, so 3 targets give 84px while 10
            // targets (280px) are cut to 200 and scroll; the extra 34px holds the header label.
            float listH = Mathf.Min(_targets.Count * 28f, 200f);
            Rect win = Fit(new Rect(_screen.x, _screen.y, 240f, listH + 34f));
            Slab(win);
            GUI.Label(new Rect(win.x + 12f, win.y + 6f, 216f, 20f),
                _targets.Count == 0 ? "No other players" : "Teleport who?",
                Theme.Small);
            if (_targets.Count == 0) { return; }

            Rect viewport = new Rect(win.x + 5f, win.y + 28f, 230f, listH);
            // The content width leaves 16px for the vertical scrollbar, and its full height of
            // Count times 28 sets how far the list can scroll.
            _scroll = GUI.BeginScrollView(viewport, _scroll,
                new Rect(0f, 0f, viewport.width - 16f, _targets.Count * 28f),
                GUIStyle.none, Theme.ScrollbarV);
            for (int i = 0; i < _targets.Count; i++)
            {
                Target t = _targets[i];
                if (Item(new Rect(0f, i * 28f, viewport.width - 16f, 28f), t.Name))
                {
                    Send(t.Id, _destination);
                    Close();
                    // Breaks after the first chosen target, but EndScrollView still runs so the
                    // scroll view stays balanced.
                    break;
                }
            }
            GUI.EndScrollView();
        }

        private static Rect Fit(Rect r)
        {
            // Keeps a 4px margin on every side; Mathf.Max keeps the upper bound at least 4 when
            // the window is wider than the screen. With a 1920 wide screen, a 210 wide window at x
            // 1800 is moved to 1706.
            r.x = Mathf.Clamp(r.x, 4f, Mathf.Max(4f, Screen.width - r.width - 4f));
            r.y = Mathf.Clamp(r.y, 4f, Mathf.Max(4f, Screen.height - r.height - 4f));
            return r;
        }

        private static void Slab(Rect box)
        {
            // A dark frame 2px larger on each side is drawn first, so it shows as a border around
            // the stone fill.
            Theme.Fill(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f),
                new Color(0f, 0f, 0f, 0.85f));
            Theme.Fill(box, Theme.Stone);
            Theme.Outline(box, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.85f), 1f);
        }

        private static bool Item(Rect r, string label)
        {
            // The hover tint is drawn before the button, so the label sits on top of it.
            if (r.Contains(Event.current.mousePosition))
            {
                Theme.Fill(r, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.6f));
            }
            return GUI.Button(r, label, Theme.DropItem);
        }

        // ------------------------------------------------------------- targets

        private static void RefreshTargets()
        {
            // Cleared first, so if the player list can't be read the page shows "No other players"
            // and not stale names.
            _targets.Clear();
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) { return; }
                string self = Grants.LocalId();
                foreach (ZNet.PlayerInfo info in net.GetPlayerList())
                {
                    string pid;
                    // A player whose id can't be read is skipped; the rest of the list is still
                    // read.
                    try { pid = info.m_userInfo.m_id.ToString(); } catch { continue; }
                    if (string.IsNullOrEmpty(pid)) { continue; }
                    // The local player is never offered as a target.
                    if (!string.IsNullOrEmpty(self) && string.Equals(pid, self, StringComparison.OrdinalIgnoreCase)) { continue; }
                    _targets.Add(new Target
                    {
                        Name = string.IsNullOrEmpty(info.m_name) ? "(unnamed)" : info.m_name,
                        Id = pid
                    });
                }
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Could not read the player list: " + e.Message);
            }
        }

        /// <summary>Moves the local player to the given map point.</summary>
        private static void TeleportSelf(Vector3 world)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            try
            {
                // The new position keeps the player's current height and then clamps it. On foot
                // the range is 30 to 30, so every teleport lands at 30. In debug flight the range
                // is 30 to 400, so 520 becomes 400 and 80 stays 80.
                Vector3 dest = new Vector3(world.x, p.transform.position.y, world.z);
                // A fixed height of 30; a flying player may keep up to 400.
                dest.y = Mathf.Clamp(dest.y, 30f, p.IsDebugFlying() ? 400f : 30f);
                p.TeleportTo(dest, p.transform.rotation, true);
                HighseatPlugin.Log.LogInfo(string.Format("Teleporting to {0:0}, {1:0}.", world.x, world.z));
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Teleport failed: " + e.Message);
            }
        }

        // --------------------------------------------------------------- rpc

        /// <summary>Registers the teleport RPC on this client.</summary>
        internal static void RegisterRpc()
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    // If ZRoutedRpc.instance is null at this moment, nothing is registered and
                    // this method does not retry.
                    ZRoutedRpc.instance.Register<ZPackage>(RpcName, Receive);
                }
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Could not register " + RpcName + ": " + e.Message);
            }
        }

        private static void Send(string targetId, Vector3 world)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                // Writes sender id, target id, x and z in the order Receive reads them. The RPC
                // goes to Everybody, and each peer filters on the target id.
                pkg.Write(Grants.LocalId() ?? string.Empty);
                pkg.Write(targetId ?? string.Empty);
                pkg.Write(world.x);
                pkg.Write(world.z);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, pkg);
                HighseatPlugin.Log.LogInfo(string.Format("Asked {0} to teleport to {1:0}, {2:0}.", targetId, world.x, world.z));
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Could not send the teleport: " + e.Message);
            }
        }

        private static void Receive(long sender, ZPackage pkg)
        {
            try
            {
                // The fields must be read in the order Send wrote them, or the floats come out
                // wrong.
                string senderId = pkg.ReadString();
                string targetId = pkg.ReadString();
                float x = pkg.ReadSingle();
                float z = pkg.ReadSingle();

                string self = Grants.LocalId();
                // Every peer that is not the named target returns silently here. Ids are compared
                // ignoring case.
                if (string.IsNullOrEmpty(self) || string.IsNullOrEmpty(targetId)
                    || !string.Equals(self, targetId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // Obey only when the peer that routed the request maps to an id on this client's own admin list.
                string routedId = PlatformIdOf(sender);
                // The senderId carried in the payload only appears in the log message; the
                // decision uses the id of the routing peer.
                if (!SenderIsAdmin(routedId))
                {
                    HighseatPlugin.Log.LogWarning("Ignored a teleport request from " + (routedId ?? senderId) + ": not an admin here.");
                    return;
                }
                // The y value passed here has no effect, because TeleportSelf rebuilds the height
                // from the player's own position.
                TeleportSelf(new Vector3(x, 0f, z));
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Bad teleport request: " + e.Message);
            }
        }

        /// <summary>
        /// Finds the player-list entry whose character id has this UserID and returns that entry's
        /// platform id. It returns null when no entry matches, when there is no ZNet, or when
        /// reading fails.
        /// </summary>
        internal static string PlatformIdOf(long uid)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) { return null; }
                foreach (ZNet.PlayerInfo info in net.GetPlayerList())
                {
                    if (info.m_characterID.UserID != uid) { continue; }
                    return info.m_userInfo.m_id.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Compares the id, ignoring case, with this client's own ZNet admin list. An empty id, a
        /// missing list or any failure counts as not an admin.
        /// </summary>
        internal static bool SenderIsAdmin(string platformId)
        {
            if (string.IsNullOrEmpty(platformId)) { return false; }
            try
            {
                ZNet net = ZNet.instance;
                if (net == null) { return false; }
                List<string> admins = net.GetAdminList();
                if (admins == null) { return false; }
                foreach (string id in admins)
                {
                    if (string.Equals(id, platformId, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
            }
            catch { }
            return false;
        }
    }

    /// The map's right click handler: empty ground opens the teleport menu.
    [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
    internal static class Minimap_RemovePinUnderPointer_Patch
    {
        /// <summary>
        /// Reflected Minimap methods, resolved once by Probe and reused on every right click.
        /// </summary>
        private static MethodInfo _closestPin;
        private static MethodInfo _screenToWorld;
        private static bool _probed;

        private static bool Prefix(Minimap __instance)   // false = skip the original
        {
            // When the plugin is disabled or the player is not an admin, the map keeps its vanilla
            // right-click behaviour.
            if (!HighseatPlugin.Enabled.Value || !Admin.IsAdmin) { return true; }
            try
            {
                Probe();
                if (_closestPin == null || _screenToWorld == null) { return true; }
                // An existing pin keeps the vanilla delete; the menu opens on empty ground.
                if (_closestPin.Invoke(__instance, null) != null) { return true; }
                Vector3 pointer = ZInput.pointerPosition;
                // ScreenToWorldPoint is invoked by reflection and returns a boxed Vector3, so
                // anything else falls back to the vanilla handler.
                object world = _screenToWorld.Invoke(__instance, new object[] { pointer });
                if (!(world is Vector3)) { return true; }
                MapTeleport.OpenAt(pointer, (Vector3)world);
                // Returning false skips the vanilla handler, so this right click only opens the
                // menu.
                return false;
            }
            catch (Exception e)
            {
                HighseatPlugin.Log.LogWarning("Map right click: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Runs only once. If a method can't be found it stays null, and Prefix falls back to
        /// vanilla for the rest of the session.
        /// </summary>
        private static void Probe()
        {
            if (_probed) { return; }
            _probed = true;
            _closestPin = AccessTools.Method(typeof(Minimap), "GetClosestPinToCursor");
            _screenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
            if (_closestPin == null || _screenToWorld == null)
            {
                HighseatPlugin.Log.LogWarning("Minimap internals moved; the map teleport menu is disabled.");
            }
        }
    }

    /// A press outside the window may only close it, never fall through to the map drag.
    [HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
    internal static class Minimap_OnMapLeftDown_Patch
    {
        /// <summary>
        /// While the menu is open the map's left-down handler is skipped, so the press can't start
        /// a drag. Draw sees that same press and closes the menu.
        /// </summary>
        private static bool Prefix() { return !MapTeleport.IsOpen; }
    }
}
