/*
 * An admin panel for Valheim, drawn with IMGUI, that turns clicks and typed text into the game's
 * own console commands. Update runs the open and close logic each frame: the hotkey, Esc, losing
 * the admin role or the connection, and freeing the cursor. Draw renders one window whose
 * callback, DrawWindow, lays out the masthead, the tab strip, the current tab's body, the optional
 * log with its command line, any popup, and the footer. Almost every action ends in Run, which
 * echoes the command into ConsoleMirror and hands it to the game's Terminal. The Mods tab holds
 * typed values in buffers keyed by control name and writes them only on Enter, on focus loss, or
 * when the panel closes. The static IsOpen and the frame guard let other code ask whether game
 * input should be blocked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BRATAVIK.Shared;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Highseat
{
    /// <summary>
    /// The admin panel: spawn, the local character's modes and skills, world time and
    /// weather, server options, and the settings of every installed mod.
    ///
    /// Drawn in IMGUI above the game's render so it needs no Unity UI prefab assets,
    /// which cannot be built without Unity's asset pipeline.
    ///
    /// Every command it issues is one Valheim already understands.
    /// </summary>
    internal sealed class HighseatPanel
    {
        // IMGUI editor controls are named, so a keystroke can be matched to the text that
        // was being typed when the focus left, even if we are a frame late noticing.

        private const int WindowId = 1213416769;
        /// <summary>
        /// Also a layout step: the spawn filter row and the Actions row advance y by this much, and
        /// each footer quantity cell is this wide.
        /// </summary>
        private const float IconSize = 44f;
        /// <summary>
        /// The height of one spawn grid row; DrawGrid divides the scroll offset by it to find which
        /// rows are on screen.
        /// </summary>
        private const float CellH = 92f;
        /// <summary>
        /// The narrowest a spawn cell may be, so the column count is the inner width divided by
        /// this, rounded down. It is reused as a fixed width for the Log tab, the Kick and Ban
        /// buttons, the Clear button and the number field in DrawNumberSetting.
        /// </summary>
        private const float CellMin = 96f;

        /// <summary>
        /// Static because BlocksGameInput is static. SetOpen sets it to the current frame plus 4 on
        /// close; while Time.frameCount has not passed it, input stays blocked.
        /// </summary>
        private static int _guardUntilFrame;

        /// <summary>
        /// The window rect, read from config once in Update, clamped to the screen on every Draw,
        /// moved by GUI.Window dragging, and written back by SaveRect on close.
        /// </summary>
        private Rect _window;
        /// <summary>
        /// The built-in tab. It is ignored while _extId is set, because DrawWindow draws the
        /// extension instead.
        /// </summary>
        private Tab _tab;
        /// <summary>
        /// Null means a built-in tab is shown. SelectBuiltIn, LeaveExtension and DrawExtension are
        /// the places that clear it.
        /// </summary>
        private string _extId;                       // an HighseatTabs.All entry currently open
        /// <summary>
        /// The saved rect is loaded on the first Update rather than at construction, so it reads
        /// the config values as they stand then.
        /// </summary>
        private bool _rectLoaded;

        // Spawn
        private string _search = string.Empty;
        /// <summary>
        /// Snapshots of the filter inputs that built _filtered; RefreshFilterIfNeeded compares
        /// against them to decide whether to rebuild.
        /// </summary>
        private string _lastSearch;
        private CatalogCategory _category = CatalogCategory.Item;
        private CatalogCategory _lastCategory;
        /// <summary>
        /// The chips that change this are drawn only under the Item category, but the value is
        /// passed to Catalog.Filter whatever the category.
        /// </summary>
        private ItemKind _kind;
        private ItemKind _lastKind;
        /// <summary>
        /// Spawn count, set only from the Quantities buttons in the footer and appended to every
        /// spawn command.
        /// </summary>
        private int _amount = 1;
        /// <summary>
        /// Spawn level, kept between 1 and 10 by the footer Stepper and appended after the amount.
        /// </summary>
        private int _level = 1;
        /// <summary>
        /// Reused list that Catalog.Filter refills, so the grid indexes it directly each draw.
        /// </summary>
        private readonly List<CatalogEntry> _filtered = new List<CatalogEntry>();
        /// <summary>
        /// Forces a rebuild even when search, category and kind are unchanged; SetOpen sets it on
        /// every open.
        /// </summary>
        private bool _filterDirty = true;
        private Vector2 _gridScroll;
        /// <summary>
        /// The grid rect as it was on the last Repaint event; DrawGrid lays out every other event
        /// type against this copy.
        /// </summary>
        private Rect _gridArea;

        /// <summary>
        /// Parallel to TabLabels: index i of one names index i of the other, so the two must stay
        /// the same length and order.
        /// </summary>
        private static readonly Tab[] TabOrder =
            { Tab.Spawn, Tab.Player, Tab.World, Tab.Server, Tab.Mods };
        private static readonly string[] TabLabels = { "Spawn", "Player", "World", "Server", "Mods" };
        /// <summary>
        /// The spawn amounts the footer offers; _amount always holds one of these.
        /// </summary>
        private static readonly int[] Quantities = { 1, 5, 10, 50 };

        // Skills
        private int _skillIndex;
        /// <summary>
        /// How many levels Raise Skill adds, kept between 1 and 100 by its Stepper.
        /// </summary>
        private int _skillAmount = 10;
        /// <summary>
        /// Filled once from the Skills.SkillType enum names; _skillIndex indexes this array, and
        /// the chosen name goes straight into the raiseskill command.
        /// </summary>
        private string[] _skillNames;
        /// <summary>
        /// While true, DrawWindow disables the Player body and draws DrawSkillDropdown on top.
        /// </summary>
        private bool _skillOpen;                     // custom Skill dropdown popdown shown

        // No Cost: just you, or somebody else from the player list.
        private bool _noCostOpen;                    // No Cost popup shown
        /// <summary>
        /// Scroll offset of the player list inside the No Cost popup.
        /// </summary>
        private Vector2 _noCostScroll;

        // The custom Skill dropdown list, drawn on top of the Player tab but not inside it
        private Rect _skillBtnRect;
        /// <summary>
        /// Scroll offset of the skill list inside its dropdown.
        /// </summary>
        private Vector2 _skillScroll;
        private Vector2 _optionScroll;          // the servers options list
        /// <summary>
        /// While true on the Server tab, the body beneath is disabled and DrawPlayersOverlay draws
        /// on top.
        /// </summary>
        private bool _playersOpen;              // the overlay with the kick/ban buttons

        // Teleport
        private string _gotoX = "0";
        /// <summary>
        /// Raw text of the Z field; it is parsed only when Teleport is pressed, and anything that
        /// does not parse is sent as 0.
        /// </summary>
        private string _gotoZ = "0";

        // Server
        private float _lastSaveAt = -10f;

        // Mods
        private Vector2 _modListScroll;
        private Vector2 _modPaneScroll;
        /// <summary>
        /// An index into the filtered mod list, not into every mod, so DrawMods clamps it each
        /// frame; changing the mod search can leave it pointing at a different mod.
        /// </summary>
        private int _modIndex;
        private string _modSearch = string.Empty;
        private string _settingSearch = string.Empty;
        /// <summary>
        /// Unsaved text per control name. When a name has no entry here, its field shows the
        /// setting's live value; when it does, the field shows this text until Commit writes it.
        /// </summary>
        private readonly Dictionary<string, string> _textBuffer = new Dictionary<string, string>();
        /// <summary>
        /// Which setting each buffer belongs to, so Commit can write a buffer knowing only the
        /// focused control's name.
        /// </summary>
        private readonly Dictionary<string, ModSetting> _bufferOwner = new Dictionary<string, ModSetting>();
        /// <summary>
        /// The focused control name as CommitLapsedFocus last saw it; a change means that field
        /// lost focus and its buffer is due to be written.
        /// </summary>
        private string _lastFocused = string.Empty;
        /// <summary>
        /// The setting whose choice popup is open. While it is set on the Mods tab, the body is
        /// disabled and DrawChoiceDropdown draws on top.
        /// </summary>
        private ModSetting _choiceFor;
        /// <summary>
        /// The choice button's rect in window coordinates, already corrected for the pane's scroll,
        /// so the popup can be placed outside the scroll view.
        /// </summary>
        private Rect _choiceBtnRect;
        private Vector2 _choiceScroll;
        /// <summary>
        /// The setting open in the large text editor. _editText holds the text being edited there
        /// and is written only on Save.
        /// </summary>
        private ModSetting _editFor;
        private string _editText = string.Empty;
        private Vector2 _editScroll;

        // Motion. The tab swap and the item grid fade over AnimDur.
        private const float AnimDur = 0.17f;
        /// <summary>
        /// Starting 10 seconds in the past puts the fade at its end from the first frame: even at
        /// startup, (0 + 10) / 0.17 is about 59, which Clamp01 makes 1.
        /// </summary>
        private float _tabAnimAt = -10f;
        /// <summary>
        /// Restarted by a category or kind change so the grid fades in again; the -10 start works
        /// as for _tabAnimAt.
        /// </summary>
        private float _gridAnimAt = -10f;
        /// <summary>
        /// Far in the past, so the first refused open is always logged.
        /// </summary>
        private float _lastDeniedLog = -999f;

        // Weather
        private float _timeOfDay = 0.5f;
        /// <summary>
        /// Scroll offset of the weather list.
        /// </summary>
        private Vector2 _envScroll;

        // Players
        private Vector2 _playerScroll;

        // Log
        private Vector2 _logScroll;
        /// <summary>
        /// The ConsoleMirror revision DrawLog last displayed. A different revision makes the log
        /// jump to its bottom; starting at -1 makes the first draw do that unless the revision
        /// happens to be -1.
        /// </summary>
        private int _seenRevision = -1;
        /// <summary>
        /// Toggled by the Log tab; while true the body narrows and DrawLog draws beside it.
        /// </summary>
        private bool _showLog;

        // Command
        private string _cmd = string.Empty;
        /// <summary>
        /// Commands as entered, oldest first, duplicates kept. StepHistory counts back from the
        /// end.
        /// </summary>
        private readonly List<string> _cmdHistory = new List<string>();
        /// <summary>
        /// -1 is a fresh empty line; 0 is the newest entry, 1 the one before it, and so on.
        /// </summary>
        private int _historyPos = -1;
        /// <summary>
        /// The name given to the command TextField with SetNextControlName, so focus can be tested
        /// and set by name.
        /// </summary>
        private const string CmdControl = "HighseatCommandLine";
        /// <summary>
        /// A request to focus the command line on the next draw; the field has to exist first for
        /// GUI.FocusControl to reach it.
        /// </summary>
        private bool _focusCmd;

        /// <summary>
        /// Set after a history recall or a completion; the next draw with the command line focused
        /// moves the caret to the end of the text.
        /// </summary>
        private bool _caretToEnd;
        // Where Tab is completing from, so a second press moves on rather than repeating.
        private int _completionIndex;
        /// <summary>
        /// The text a Tab cycle is matching against. Null means the next Tab starts a new cycle
        /// from whatever is typed; typing, history steps and running a command all set it back to
        /// null.
        /// </summary>
        private string _completionStem;

        /// <summary>
        /// Values match TabOrder's entries, which fix the order the tabs are drawn in.
        /// </summary>
        private enum Tab { Spawn, Player, World, Server, Mods }

        /// <summary>
        /// Picks the TextAnchor that TextButton gives its copied style.
        /// </summary>
        private enum TextAlign { Left, Center, Right }

        private static class Btn
        {
            /// <summary>
            /// Standard button height; KeyButton and PlateButton force every button they draw to
            /// it.
            /// </summary>
            public const float H = 34f;
        }

        /// <summary>
        /// Left column width on the Mods tab; the settings pane starts this far in. It is also
        /// reused as a plain label width in a few places.
        /// </summary>
        private const float ModListW = 300f;
        private const float SettingRowH = 34f;
        /// <summary>
        /// Height of small controls; SectionHead also returns y advanced by this.
        /// </summary>
        private const float RowCtrlH = 26f;
        /// <summary>
        /// Seconds sent by the Skip button, kept between 1 and 100000 by its Stepper.
        /// </summary>
        private int _skipSeconds = 60;

        /// <summary>
        /// Static so input blockers can read it without a panel instance; only SetOpen changes it.
        /// </summary>
        internal static bool IsOpen { get; private set; }

        // True while the panel is open, and for a few frames after it closes so the
        // closing key press does not reach the game.
        internal static bool BlocksGameInput =>
            IsOpen || Time.frameCount <= _guardUntilFrame;

        /// <summary>
        /// True only when the panel's main key is F5, whatever modifiers the shortcut carries. The
        /// null check covers the config entry not being bound yet.
        /// </summary>
        internal static bool OwnsConsoleKey => HighseatPlugin.PanelHotkey != null && HighseatPlugin.PanelHotkey.Value.MainKey == KeyCode.F5;

        /// <summary>
        /// Open and close logic, once per frame. Order matters: the hotkey toggles first, Esc and
        /// the admin check can then close, and HoldCursor runs last so it sees the final state.
        /// </summary>
        internal void Update()
        {
            if (!_rectLoaded)
            {
                _rectLoaded = true;
                // The window size is not clamped here; Draw clamps it on each call.
                _window = new Rect(HighseatPlugin.WindowX.Value, HighseatPlugin.WindowY.Value,
                                   HighseatPlugin.WindowW.Value, HighseatPlugin.WindowH.Value);
            }

            // A press while open always closes, even for a player who has lost the admin role; a
            // press while closed opens only for admins and otherwise logs why not.
            if (HotkeyPressed())
            {
                if (IsOpen) SetOpen(false);
                else if (Admin.IsAdmin) SetOpen(true);
                else DenyOpen();
            }
            // Update checks Esc with Input as well, outside IMGUI events, so it closes even when
            // no text field has focus.
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
                SetOpen(false);

            // Closing through SetOpen keeps the close path the same: buffered values are committed
            // and the rect saved even when the connection drops or the admin role is withdrawn.
            if (IsOpen && (ZNet.instance == null || !Admin.IsAdmin))
                SetOpen(false);

            // Done every frame while open, because the lock state is set again elsewhere whenever
            // the game wants the mouse.
            if (IsOpen)
                HoldCursor();
        }

        // Both spellings: the raw key and the shortcut. Whichever the machine actually
        // delivers opens the panel.
        private bool HotkeyPressed()
        {
            KeyboardShortcut shortcut = HighseatPlugin.PanelHotkey.Value;
            KeyCode key = shortcut.MainKey;
            // An unbound hotkey never opens the panel, not even by the raw-key path.
            if (key == KeyCode.None) return false;

            // IsDown needs every modifier in the shortcut held along with the main key.
            bool asShortcut = shortcut.IsDown();
            bool haveModifiers = false;
            // KeyboardShortcut exposes its modifiers as an enumerable, not a mask:
            // shortcut.Modifiers.Count() needs LINQ, which nothing else in the mod uses.
            // This does, and it answers the same question.
            foreach (KeyCode _ in shortcut.Modifiers)
            {
                haveModifiers = true;
                break;
            }
            // The bare-key path applies only to shortcuts with no modifiers, so pressing just the
            // main key of a Ctrl binding does not open the panel.
            bool asKey = !haveModifiers && Input.GetKeyDown(key);

            if (!asShortcut && !asKey) return false;

            // Logged on every accepted press, with the admin and connection state, so the log
            // shows why a press did or did not open the panel.
            HighseatPlugin.Log.LogInfo("hotkey " + key + ": shortcut=" + asShortcut +
                                       " raw=" + asKey + " admin=" + Admin.IsAdmin +
                                       " connected=" + (ZNet.instance != null) + " open=" + IsOpen);
            return true;
        }

        /// <summary>
        /// Logs why a non-admin's press did nothing, at most once every 5 seconds.
        /// </summary>
        private void DenyOpen()
        {
            // Say it once a few seconds rather than on every press, so the log is not
            // buried in it.
            float now = Time.realtimeSinceStartup;
            // Example: presses at 10.0 s, 12.0 s and 15.5 s log at 10.0 and 15.5 only, since 12.0
            // - 10.0 = 2 is under 5 and 15.5 - 10.0 = 5.5 is not.
            if (now - _lastDeniedLog < 5f) return;
            _lastDeniedLog = now;

            // Deliberately an answer: a silent key reads as "the mod is broken", and this
            // line is what tells a player why the panel did not open.
            string why = Admin.Diagnosis;
            // Line breaks in the diagnosis become spaces, so the reason stays on one log line.
            HighseatPlugin.Log.LogInfo("Highseat not opened: you are not a server admin." +
                (string.IsNullOrEmpty(why) ? string.Empty : " " + why.Replace("\n", " ")));
        }

        // Called last in Update.
        internal void HoldCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// The only place IsOpen changes. Opening clears every cache that could be out of date;
        /// closing writes out pending edits and then hands input and the cursor back to the game.
        /// </summary>
        private void SetOpen(bool open)
        {
            // Repeating the current state is a no-op, so Update may ask to close more than once in
            // a frame.
            if (open == IsOpen) return;
            IsOpen = open;
            if (open)
            {
                // The spawn catalog is filtered again on each open rather than trusting the list
                // from last time.
                _filterDirty = true;
                ModSettings.Reset();
                _cheatFlagChecked = false;       // someone may have removed the mod that owns it
                // A choice popup left open at close is not shown again on reopen.
                _choiceFor = null;
                _textBuffer.Clear();             // a leftover buffer is what froze a value open
                _bufferOwner.Clear();

                // With AutoDevCommands on, cheats are switched on quietly whenever an admin opens
                // the panel.
                if (HighseatPlugin.AutoDevCommands.Value) EnsureDevCommands();
                return;
            }

            // Order matters on close: the field that just lost focus is written first, then the
            // field still focused, then everything is flushed, so no typed value is lost with the
            // panel.
            CommitLapsedFocus();                     // a value typed just before this close
            Commit(_lastFocused);                    // Esc still lands on that same frame
            ModSettings.Flush(force: true);   // everything, in case the mod is disabled next
            // The closing key reaches the game on the next frames, so keep blocking it briefly.
            _guardUntilFrame = Time.frameCount + 4;
            // SaveRect may skip saving; the rect in memory is kept either way.
            SaveRect();
            // Locking the cursor here hands it back to the game, undoing what HoldCursor did while
            // the panel was open.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>
        /// Writes the window rect to config so the next session opens it in the same place.
        /// </summary>
        private void SaveRect()
        {
            // A rect under 400 wide or under 300 tall is not saved, so a degenerate
            // window never becomes the stored position.
            if (_window.width < 400f || _window.height < 300f) return;
            HighseatPlugin.WindowX.Value = _window.x;
            HighseatPlugin.WindowY.Value = _window.y;
            HighseatPlugin.WindowW.Value = _window.width;
            HighseatPlugin.WindowH.Value = _window.height;
        }

        /// <summary>
        /// devcommands switches cheats on or off, so it is sent only when cheats are off; sending
        /// it while on would switch them off.
        /// </summary>
        private void EnsureDevCommands()
        {
            if (Terminal.m_cheat || !Admin.IsAdmin) return;
            // Silent, so the automatic call is neither echoed into the log pane nor written to the
            // plugin log.
            Run("devcommands", silent: true);
        }

        /// <summary>
        /// Issues IMGUI calls, so it has to be called from an OnGUI pass. It runs for every IMGUI
        /// event in a frame (layout, input, repaint), so everything it draws must come out the same
        /// on each of those passes.
        /// </summary>
        internal void Draw()
        {
            if (!IsOpen) return;

            // Styles are built on first use; building them outside an OnGUI pass is not possible.
            Theme.EnsureBuilt();

            // Keep it on screen: a window dragged off the edge is not recoverable
            // without deleting its saved position.
            _window.width = Mathf.Clamp(_window.width, 1100f, Mathf.Max(1100f, Screen.width - 60f));
            // As for width, Max keeps the upper bound at or above the minimum. On a 1280 by 720
            // screen the width range is 1100 to 1220, and the height range is 720 to 720, so the
            // window stays 720 tall even though it does not fit.
            _window.height = Mathf.Clamp(_window.height, 720f, Mathf.Max(720f, Screen.height - 60f));
            // At least 200 px always stays on screen: for a 1200-wide window x is kept between
            // -1000 and Screen.width - 200.
            _window.x = Mathf.Clamp(_window.x, -_window.width + 200f, Screen.width - 200f);
            // The top edge never goes above the screen and stays at least 120 px above the bottom,
            // so the 42 px drag strip at the top can always be grabbed.
            _window.y = Mathf.Clamp(_window.y, 0f, Screen.height - 120f);

            // Reset before the window so a tint left by an earlier OnGUI caller does not colour
            // the panel.
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            // GUI.Window returns the rect after any drag, and assigning it back is what makes
            // dragging persist.
            _window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, Theme.Blank);
        }

        /// <summary>
        /// Window callback; every coordinate in here is relative to the window's top-left, not the
        /// screen.
        /// </summary>
        private void DrawWindow(int id)
        {
            Rect whole = new Rect(0f, 0f, _window.width, _window.height);
            Theme.DrawSlab(whole);

            float pad = Theme.Pad;
            // Example with Theme.Pad at 20: the content starts 20 in from the sides and 12.4 down
            // from the top, and is 40 narrower and 26 shorter than the window.
            Rect inner = new Rect(pad, pad * 0.62f, whole.width - pad * 2f, whole.height - pad * 1.3f);

            // --- masthead ------------------------------------------------------------
            DrawMasthead(inner);

            // --- tab strip -----------------------------------------------------------
            float tabTop = inner.y + 46f;
            DrawTabs(new Rect(inner.x, tabTop, inner.width, Theme.TabH));

            // --- body ----------------------------------------------------------------
            // 18 between the tab strip and the body, so they read as two groups.
            float top = tabTop + Theme.TabH + 18f;
            // The footer is 44px tall; the body ends 14px above it.
            float footerH = Theme.FooterH;
            // The footer takes the bottom FooterH of the content; the body stops 14 px above it.
            float bodyBottom = inner.yMax - footerH;
            Rect body = new Rect(inner.x, top, inner.width, bodyBottom - top - 14f);

            // Stays zero when the log is hidden; DrawLog is not called then.
            Rect log = Rect.zero;
            if (_showLog)
            {
                // The log takes 30% of the body, held between 280 and 420: a 1000 px body gives
                // 300, an 800 px body 280, a 1600 px body 420.
                float logW = Mathf.Clamp(body.width * 0.30f, 280f, 420f);
                log = new Rect(body.xMax - logW, top, logW, body.height);
                // The body loses the log width plus a 28 px gutter, so the two never overlap.
                body.width -= logW + 28f;
            }

            // Content fades in on a tab switch, sliding in from the right as it does.
            Color savedColour = GUI.color;
            // Runs from 0 to 1 over AnimDur after a tab switch; GUI.color and body.x are changed
            // only while it is below 1.
            float animT = Mathf.Clamp01((Time.realtimeSinceStartup - _tabAnimAt) / AnimDur);
            if (animT < 1f)
            {
                // Quadratic ease-out: at animT 0.5, ease is 0.75, so alpha is about 0.78 and the
                // body sits 8.5 px right of its place.
                float ease = 1f - (1f - animT) * (1f - animT);
                GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.1f, 1f, ease));
                body.x += (1f - ease) * 34f;
            }

            // While a popup is open over the current tab, the tab beneath it takes no input.
            bool overlay = _extId == null &&
                           ((_playersOpen && _tab == Tab.Server) ||
                            (_tab == Tab.Mods && (_choiceFor != null || _editFor != null)) ||
                            ((_skillOpen || _noCostOpen) && _tab == Tab.Player));
            // The incoming GUI.enabled is kept and restored, so the body is disabled only for this
            // draw and nothing outside it stays grey.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !overlay;

            // An extension tab takes priority over the built-in _tab whenever _extId is set.
            if (_extId != null) DrawExtension(body); else switch (_tab)
            {
                case Tab.Spawn: DrawSpawn(body); break;
                case Tab.Player: DrawPlayer(body); break;
                case Tab.World: DrawWorld(body); break;
                case Tab.Mods: DrawMods(body); break;
                case Tab.Server: DrawServer(body); break;
            }
            GUI.enabled = wasEnabled;

            // Restored before the log and popups so they are never faded by the tab animation.
            GUI.color = savedColour;

            if (_showLog) DrawLog(log);

            // Drawn last so a popup sits above the section below it.
            if (_extId == null && _skillOpen && _tab == Tab.Player) DrawSkillDropdown();
            // Each popup needs the same conditions that made overlay true above, so a popup is
            // drawn exactly when the body under it is disabled.
            if (_extId == null && _playersOpen && _tab == Tab.Server) DrawPlayersOverlay(inner);
            if (_extId == null && _noCostOpen && _tab == Tab.Player) DrawNoCostOverlay(inner);
            if (_extId == null && _choiceFor != null && _tab == Tab.Mods) DrawChoiceDropdown(inner);
            if (_extId == null && _editFor != null && _tab == Tab.Mods) DrawEditOverlay(inner);

            // Drawn after the body so GUI.tooltip already holds the tooltip of any grid tile under
            // the cursor when the footer reads it.
            DrawFooter(new Rect(inner.x, bodyBottom, inner.width, footerH));

            // Last, so a button claims its own clicks before the draggable area sees them.
            GUI.DragWindow(new Rect(0f, 0f, _window.width, 42f));
        }

        // --- Masthead. The wordmark, then the cheats and admin states as margin notes. ---

        private void DrawMasthead(Rect r)
        {
            // The masthead draws left to right at the top of the content: the wordmark, then the
            // cheats button at the far right, then status notes placed from that button leftward.
            GUI.Label(new Rect(r.x, r.y, 420f, Btn.H), "HIGHSEAT", Theme.Wordmark);

            // The Enable/Disable command toggles Terminal.m_cheat, so its label reports
            // that, not whether certain commands have been confirmed to work.
            bool on = Terminal.m_cheat;
            float pillTop = r.y + 4f;
            const float pillW = 168f;
            // A separate question from m_cheat: whether the game counts this character as cheated,
            // which is what the CONFIRMED note reports.
            bool confirmed = CheatsConfirmed();

            // The cheats button is pinned to the right edge. Its click sends devcommands
            // unsilenced, so the toggle is echoed and logged.
            Rect pill = new Rect(r.xMax - pillW, pillTop, pillW, Btn.H);
            if (GUI.Button(pill, on ? "Disable Cheats" : "Enable Cheats",
                           on ? Theme.Btn : Theme.BtnPrimary)) Run("devcommands", false);

            // Right to left, so each note has to sit left of the ones already placed.
            float cursor = pill.x - 22f;
            // Each Mark returns the right edge for the next note, so the three notes line up
            // leftward without any fixed positions.
            cursor = Mark(cursor, r.y + 10f, on ? "CHEATS ON" : "CHEATS OFF", on ? Theme.Good : Theme.Muted);
            cursor = Mark(cursor, r.y + 10f, confirmed ? "CONFIRMED" : "UNCONFIRMED", confirmed ? Theme.Good : Theme.Warn);
            Mark(cursor, r.y + 10f, "ADMIN", Theme.Brass);
        }

        /// <summary>
        /// Draws one note ending at 'right' with a small dot to its left, and returns where the
        /// next note must end. Example: right 500 and a 80 px label put the label at 420, the dot
        /// at 406, and return 396.
        /// </summary>
        private float Mark(float right, float y, string label, Color colour)
        {
            string text = Theme.Spaced(label);
            float w = Theme.Small.CalcSize(new GUIContent(text)).x;
            Rect r = new Rect(right - w, y + 2f, w, 16f);

            // A copy, so setting the colour does not change the shared Theme.Small style for
            // everything else that uses it.
            GUIStyle style = new GUIStyle(Theme.Small);
            style.normal.textColor = colour;
            GUI.Label(r, text, style);
            Theme.Fill(new Rect(r.x - 14f, y + 8f, 3f, 3f), new Color(colour.r, colour.g, colour.b, 0.7f));
            return r.x - 24f;
        }

        // --- Tab strip: one segment per mode, underlined in brass when chosen. ---

        private void DrawTabs(Rect r)
        {
            // A single stone groove under the strip, which marks its edge.
            Theme.Groove(new Rect(r.x, r.yMax - 2f, r.width, 2f));

            // The Log tab keeps a fixed width at the right edge; strays must stop 12 px before it,
            // at strayEnd.
            const float logTabW = CellMin;
            float strayEnd = r.xMax - logTabW - 12f;
            float x = r.x;
            // Flexible-width: each tab's slot and click rect are its measured label plus
            // padding, so a long caption widens its own tab instead of running through
            // its neighbours.
            for (int i = 0; i < TabOrder.Length; i++)
            {
                // No built-in tab reads as active while an extension is open.
                bool active = _extId == null && _tab == TabOrder[i];
                string label = Theme.Spaced(TabLabels[i]);
                Rect slot;
                // Tabs sit edge to edge: x advances by exactly the width PaintTab measured, and
                // the same slot is the button's click rect.
                x += PaintTab(new Rect(x, r.y, 0f, r.height), label, active, out slot);
                // The button is drawn whatever the state; '&& !active' only stops a click on the
                // current tab from restarting the fade.
                if (GUI.Button(slot, label, active ? Theme.TabOn : Theme.TabOff) && !active)
                    SelectBuiltIn(TabOrder[i]);
            }

            // Tabs registered by other mods follow the built-in ones.
            IList<HighseatTab> strays = HighseatTabs.All;
            // Strays are taken in HighseatTabs.All order; once one does not fit before strayEnd,
            // it and every stray after it are left off the strip.
            for (int i = 0; i < strays.Count; i++)
            {
                HighseatTab stray = strays[i];
                bool active = _extId == stray.Id;
                string label = Theme.Spaced(stray.Label);
                // Stop adopting once it would run under Log, rather than letting a long
                // caption stack past it.
                if (x + TabWidth(label, active) > strayEnd) break;
                // The width test just above uses TabWidth, the same measure PaintTab uses here, so
                // a tab that passed the test will fit.
                Rect slot;
                x += PaintTab(new Rect(x, r.y, 0f, r.height), label, active, out slot);
                if (GUI.Button(slot, label, active ? Theme.TabOn : Theme.TabOff) && !active)
                    SelectExtension(stray);
            }

            Rect logTab = new Rect(r.xMax - logTabW, r.y, logTabW, r.height);
            // Log stays its own width: it is a utility in its own zone at the right edge.
            if (_showLog) Theme.Fill(new Rect(logTab.x, logTab.yMax - 2f, logTab.width, 2f), Theme.BrassHi);
            // Clicking Log toggles only the log pane; the current tab, built-in or extension,
            // stays as it is.
            if (GUI.Button(logTab, Theme.Spaced("Log"), _showLog ? Theme.TabOn : Theme.TabOff))
            {
                // Opening the log also asks for the command line to be focused; closing it clears
                // that request.
                _showLog = !_showLog;
                _focusCmd = _showLog;
            }
        }

        // The width one tab's slot takes, the same measure DrawTabs and the stray-overflow
        // check both use, so the two cannot disagree.
        private static float TabWidth(string spacedLabel, bool active)
        {
            // Label width plus 34px of padding, measured in the style that will draw it,
            // since the active and inactive styles may measure differently.
            return (active ? Theme.TabOn : Theme.TabOff).CalcSize(new GUIContent(spacedLabel)).x + 34f;
        }

        // One tab's slot, its click rect, and its state paint, shared by the built-in
        // run and the stray run.
        private static float PaintTab(Rect slot, string spacedLabel, bool active, out Rect tab)
        {
            // Computes the width, builds the click rect, and paints its background; the caller
            // draws the label with the button afterwards, on top.
            float w = TabWidth(spacedLabel, active);
            tab = new Rect(slot.x, slot.y, w, slot.height);
            // Tested on every event, so the hover underline follows the mouse on each repaint.
            bool hot = tab.Contains(Event.current.mousePosition);
            // An active tab gets a lit fill and a full brass underline; a hovered inactive tab
            // gets only a 40% brass underline.
            if (active)
            {
                Theme.Fill(new Rect(tab.x, tab.y + 4f, tab.width, tab.height - 6f),
                    new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.55f));
                Theme.Fill(new Rect(tab.x, tab.yMax - 2f, tab.width, 2f), Theme.BrassHi);
            }
            else if (hot)
            {
                Theme.Fill(new Rect(tab.x, tab.yMax - 2f, tab.width, 2f),
                    new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.4f));
            }
            return w;
        }

        // One place a tab's state is chosen, so a leftover from the tab being left cannot
        // draw over the one being entered. No Cost is a sub-view of Player, so it is not
        // cleared here.
        private void SelectBuiltIn(Tab tab)
        {
            // Leaving first lets the extension's OnDeselected run before the switch.
            LeaveExtension();
            _tab = tab;
            // Restarts the body fade-in.
            _tabAnimAt = Time.realtimeSinceStartup;
            // Popups belong to the tab being left, so they are closed on every switch.
            _skillOpen = false;
            _playersOpen = false;
            _choiceFor = null;
            _editFor = null;
        }

        /// <summary>
        /// The choice and edit popups are not cleared here; with _extId set they neither draw nor
        /// disable anything, and SelectBuiltIn clears them on the way back.
        /// </summary>
        private void SelectExtension(HighseatTab stray)
        {
            LeaveExtension();
            _extId = stray.Id;
            _tabAnimAt = Time.realtimeSinceStartup;
            _skillOpen = false;
            _playersOpen = false;
            // A throwing OnSelected marks the tab broken, so its Draw is never called; the tab
            // still becomes the open one.
            try { stray.OnSelected?.Invoke(); } catch (Exception ex) { BreakTab(stray, "OnSelected", ex); }
        }

        /// <summary>
        /// Clears _extId before calling the callback, so the panel has already moved off the tab
        /// even if OnDeselected throws.
        /// </summary>
        private void LeaveExtension()
        {
            if (_extId == null) return;
            // Find may return null when the tab was unregistered while it was open; the id is
            // cleared in either case.
            HighseatTab prev = HighseatTabs.Find(_extId);
            _extId = null;
            if (prev == null) return;
            try { prev.OnDeselected?.Invoke(); } catch (Exception ex) { BreakTab(prev, "OnDeselected", ex); }
        }

        // --- Extension tab: drawing a tab that belongs to another mod ------------------

        // Ids that have thrown. Guards the panel against another mod's failing tab.
        private static readonly HashSet<string> _brokenTabs = new HashSet<string>();

        /// <summary>
        /// Static, so a broken tab stays broken across openings until this is called.
        /// </summary>
        internal static void ForgetBrokenTabs() => _brokenTabs.Clear();

        /// <summary>
        /// Draws the open extension tab inside the body rect, or a notice if it has thrown before.
        /// </summary>
        private void DrawExtension(Rect r)
        {
            HighseatTab stray = HighseatTabs.Find(_extId);
            // A tab that is gone falls back to the built-in tab on the next draw.
            if (stray == null) { _extId = null; return; }

            if (_brokenTabs.Contains(stray.Id))
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 48f),
                    stray.Label + " stopped drawing after it threw. See the BepInEx log.", Theme.Dim);
                return;
            }

            // Any exception marks the tab broken; from the next draw only the notice above is
            // shown.
            try { stray.Draw(r); }
            catch (Exception ex) { BreakTab(stray, "Draw", ex); }
        }

        // The reason a tab died goes to the log rather than the screen.
        private static void BreakTab(HighseatTab stray, string what, Exception ex)
        {
            // HashSet.Add returns false for an id already broken, so an error thrown on every
            // frame is logged just once.
            if (!_brokenTabs.Add(stray.Id)) return;   // once, not once a frame
            // Logging is skipped if the plugin's logger has not been set.
            if (HighseatPlugin.Log == null) return;
            HighseatPlugin.Log.LogError("Highseat: the '" + stray.Label + "' tab threw from " +
                what + " and was disabled.\n" + ex);
        }

        // --- Spawn ----------------------------------------------------------------

        private void DrawSpawn(Rect r)
        {
            // Until the catalog can be built, only a waiting note is drawn; nothing else on the
            // tab is shown.
            if (!Catalog.EnsureBuilt())
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 24f), "Waiting for the world to finish loading.", Theme.Dim);
                return;
            }

            float y = r.y;

            GUI.Label(new Rect(r.x, y, 220f, 18f), Theme.Spaced("Spawn"), Theme.Heading);
            // The rule runs from just after the heading to 130 px short of the right edge, leaving
            // room for the result count.
            Theme.Hairline(new Rect(r.x + 90f, y + 9f, r.width - 90f - 130f, 1f), 0.28f);
            // Invariant N0 puts in thousands separators with no decimals: 1234 shows as "1,234
            // results".
            GUI.Label(new Rect(r.xMax - 120f, y, 120f, 18f), _filtered.Count.ToString("N0", CultureInfo.InvariantCulture) + " results", Theme.SmallRight);
            y += 30f;

            Rect search = new Rect(r.x, y, r.width * 0.46f, Btn.H);
            Theme.Fill(search, Theme.Carve);
            Theme.Fill(new Rect(search.x, search.yMax - 1f, search.width, 1f), new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.45f));
            // A changed search marks the filter dirty; RefreshFilterIfNeeded would also spot the
            // change by itself comparing _lastSearch.
            string next = GUI.TextField(search, _search, Theme.Search);
            if (next != _search) { _search = next; _filterDirty = true; }
            // The placeholder is a label drawn over the field only while it is empty.
            if (string.IsNullOrEmpty(_search))
                GUI.Label(new Rect(search.x + 12f, search.y, search.width, search.height), "search", Theme.MonoDim);

            // Each Filter returns the x where the next one starts, so the five sit in a row after
            // the search box.
            float cx = search.xMax + 26f;
            cx = Filter(cx, y, CatalogCategory.Item, "Items");
            cx = Filter(cx, y, CatalogCategory.Creature, "Beasts");
            cx = Filter(cx, y, CatalogCategory.Piece, "Pieces");
            cx = Filter(cx, y, CatalogCategory.Other, "Other");
            Filter(cx, y, CatalogCategory.All, "All");
            y += IconSize;

            // The kind chips are shown only under Items, and add 32 px to the layout; other
            // categories add 6.
            if (_category == CatalogCategory.Item)
            {
                float kx = r.x;
                kx = Kind(kx, y, ItemKind.All, "All");
                kx = Kind(kx, y, ItemKind.Weapon, "Weapons");
                kx = Kind(kx, y, ItemKind.Armor, "Armor");
                kx = Kind(kx, y, ItemKind.Tool, "Tools");
                kx = Kind(kx, y, ItemKind.Ammo, "Ammo");
                kx = Kind(kx, y, ItemKind.Food, "Food");
                kx = Kind(kx, y, ItemKind.Material, "Materials");
                kx = Kind(kx, y, ItemKind.Trophy, "Trophies");
                Kind(kx, y, ItemKind.Other, "Other");
                y += 32f;
            }
            else
                y += 6f;

            // Must run before DrawGrid reads _filtered, and after the filter controls above may
            // have changed it.
            RefreshFilterIfNeeded();

            Rect grid = new Rect(r.x, y, r.width, r.yMax - y);

            // The grid fades in and settles into its slot after a filter change.
            Color saved = GUI.color;
            // Same curve as the tab fade, but starting from 15% opacity and rising 18 px.
            float t = Mathf.Clamp01((Time.realtimeSinceStartup - _gridAnimAt) / AnimDur);
            if (t < 1f)
            {
                float ease = 1f - (1f - t) * (1f - t);
                GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.15f, 1f, ease));
                grid.y += (1f - ease) * 18f;  // 18px rise settling into the slot
            }

            // Drawn under GUI.color so the fade above reaches every tile.
            DrawGrid(grid);

            // Restored so the footer, log and popups are not faded.
            GUI.color = saved;
        }

        /// <summary>
        /// One category link: draws it, underlines it when active, switches category on click, and
        /// returns the x for the next link.
        /// </summary>
        private float Filter(float x, float y, CatalogCategory category, string label)
        {
            bool active = _category == category;
            string text = Theme.Spaced(label);
            GUIStyle style = active ? Theme.LinkOn : Theme.Link;
            float size = style.CalcSize(new GUIContent(text)).x;
            // The width of the text alone, without the style's padding, so the underline spans the
            // word rather than the whole link.
            float textW = size - (style.padding.left + style.padding.right);
            // Example: a 60 px CalcSize width gives a 78 px link, and the next link starts at x +
            // 84.
            float w = size + 18f;
            Rect rect = new Rect(x, y + 2f, w, 30f);
            if (active)
                // Under the word, not under the full button width.
                Theme.Fill(new Rect(rect.x + (w - textW) * 0.5f, rect.yMax - 3f, textW, 1f), Theme.BrassHi);
            // '&& !active' means clicking the current category does not refilter or restart the
            // fade.
            if (GUI.Button(rect, text, style) && !active)
            {
                _category = category;
                _filterDirty = true;
                // Retrigger the grid's fade-in on a category switch, not just a tab switch.
                _gridAnimAt = Time.realtimeSinceStartup;
            }
            // 6 px between links.
            return x + w + 6f;
        }

        /// <summary>
        /// One item-kind chip, the same pattern as Filter with a lower underline opacity and
        /// tighter spacing.
        /// </summary>
        private float Kind(float x, float y, ItemKind kind, string label)
        {
            bool active = _kind == kind;
            GUIStyle style = active ? Theme.ChipOn : Theme.Chip;
            float size = style.CalcSize(new GUIContent(label)).x;
            float textW = size - (style.padding.left + style.padding.right);
            // Flexible-width, as DrawTabs's runs are.
            float w = size + 14f;
            // RowCtrlH tall, so the chips line up with the other small controls.
            Rect rect = new Rect(x, y, w, RowCtrlH);
            if (active)
                Theme.Fill(new Rect(rect.x + (w - textW) * 0.5f, rect.yMax - 3f, textW, 1f),
                    new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.7f));
            // Changing kind refilters and restarts the grid fade.
            if (GUI.Button(rect, label, style) && !active)
            {
                _kind = kind;
                _filterDirty = true;
                _gridAnimAt = Time.realtimeSinceStartup;
            }
            return x + w + 4f;
        }

        /// <summary>
        /// Rebuilds _filtered only when something that feeds it changed. This runs on every IMGUI
        /// event, so a rebuild on each call would filter the whole catalog several times a frame.
        /// </summary>
        private void RefreshFilterIfNeeded()
        {
            if (!_filterDirty && _search == _lastSearch && _category == _lastCategory && _kind == _lastKind)
                return;

            _filterDirty = false;
            _lastSearch = _search;
            _lastCategory = _category;
            _lastKind = _kind;
            // Catalog.Filter fills _filtered in place, so DrawGrid reads the new contents from the
            // same list.
            Catalog.Filter(_search, _category, _kind, _filtered);
            // A new result set starts at the top, since the old offset may lie past the end of a
            // shorter list.
            _gridScroll = Vector2.zero;
        }

        /// <summary>
        /// Draws the spawn results as a scrolling grid of fixed-height cells, building only the
        /// rows in view.
        /// </summary>
        private void DrawGrid(Rect area)
        {
            // Layout has no rect yet on its first pass, so the area is captured on a
            // repaint into a field the next pass can use.
            if (Event.current.type == EventType.Repaint) _gridArea = area;
            // Until the first Repaint has set _gridArea it is zero, so nothing draws; an area
            // under 40 px also draws nothing.
            if (_gridArea.width < 40f || _gridArea.height < 40f) return;

            int count = _filtered.Count;
            // The vertical scrollbar's width plus its left margin comes out of the usable width,
            // so cells do not slide under the bar.
            float scrollbarW = Theme.ScrollbarV.fixedWidth + Theme.ScrollbarV.margin.left;
            float inner = _gridArea.width - scrollbarW;
            // At least one column. Example: 1000 px of inner width gives 10 columns 100 px wide;
            // 950 gives 9 columns about 105.6 px wide.
            int columns = Mathf.Max(1, Mathf.FloorToInt(inner / CellMin));
            float cell = inner / columns;
            // Rows round up: 25 results in 10 columns take 3 rows.
            int rows = Mathf.CeilToInt(count / (float)columns);
            // The content is never shorter than the view, so a short list does not leave the
            // scroll view an empty height.
            Rect content = new Rect(0f, 0f, inner, Mathf.Max(rows * CellH, _gridArea.height));

            _gridScroll = GUI.BeginScrollView(_gridArea, _gridScroll, content, GUIStyle.none, Theme.ScrollbarV);

            // Drawn inside the scroll view, at its top.
            if (count == 0)
                GUI.Label(new Rect(0f, 10f, inner, 22f), "Nothing matches that search.", Theme.Dim);

            // Only the rows on screen are drawn.
            int first = Mathf.Max(0, Mathf.FloorToInt(_gridScroll.y / CellH) - 1);
            // One row above and two below the visible band are also drawn. Example: scroll 460 and
            // a 400 px area give first = 5 - 1 = 4 and last = 4 + 5 + 2 = 11, capped at rows - 1;
            // with no results last is -1 and nothing draws.
            int last = Mathf.Min(rows - 1, first + Mathf.CeilToInt(_gridArea.height / CellH) + 2);

            for (int row = first; row <= last; row++)
            {
                for (int c = 0; c < columns; c++)
                {
                    int i = row * columns + c;
                    // The last row may be partly filled; this stops at the end of the list instead
                    // of indexing past it.
                    if (i >= count) break;
                    // Cells are placed in content coordinates; the scroll view shifts them.
                    DrawCell(new Rect(c * cell, row * CellH, cell, CellH), _filtered[i]);
                }
            }

            GUI.EndScrollView();
        }

        // 3px of margin so neighbouring icon tiles read as separate items.
        private void DrawCell(Rect rect, CatalogEntry entry)
        {
            // A tile inside each cell, inset 3 px on every side.
            Rect tile = new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f);
            // Hover is tested against the tile, not the cell, so the 3 px margin does not light
            // it.
            bool hot = tile.Contains(Event.current.mousePosition);

            if (hot) Theme.Fill(tile, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.75f));

            Rect icon = new Rect(tile.x + (tile.width - IconSize) * 0.5f, tile.y + 8f, IconSize, IconSize);
            // Entries with no icon show a glyph for their category.
            if (entry.Icon != null)
                DrawSprite(icon, entry.Icon);
            else
                GUI.Label(icon, Glyph(entry.Category), Theme.Glyph);

            // Label starts 12 px below the icon; the 30 px height leaves room for two lines of
            // name.
            GUI.Label(new Rect(tile.x + 2f, tile.y + IconSize + 12f, tile.width - 4f, 30f), entry.Label, hot ? Theme.TileNameHot : Theme.TileName);

            if (hot)
                Theme.Outline(tile, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.85f), 1f);

            // An invisible button over the whole tile: its empty text shows nothing, and its
            // tooltip is what the footer shows while hovering. A click sends "spawn <name>
            // <amount> <level>", such as "spawn <name> 10 3".
            if (GUI.Button(tile, new GUIContent(string.Empty, entry.Tip), Theme.Blank))
                Run("spawn " + entry.Name + " " + _amount + " " + _level);
        }

        /// <summary>
        /// The fallback for an entry with no icon; any category not listed gets a middle dot.
        /// </summary>
        private static string Glyph(CatalogCategory c)
        {
            switch (c)
            {
                case CatalogCategory.Creature: return "●";
                case CatalogCategory.Piece: return "■";
                case CatalogCategory.Item: return "◆";
                default: return "·";
            }
        }

        /// <summary>
        /// Draws only the sprite's region of its texture, since a sprite can be one region of a
        /// shared atlas.
        /// </summary>
        private static void DrawSprite(Rect rect, Sprite sprite)
        {
            // Checking sprite.texture, a Unity object, also catches a texture that has been
            // destroyed.
            if (sprite == null || sprite.texture == null) return;

            try
            {
                // textureRect is in pixels; the texcoords GUI needs are fractions of the texture.
                // Example: a 64 by 64 region at (64, 128) in a 512 by 512 texture gives (0.125,
                // 0.25, 0.125, 0.125).
                Rect tr = sprite.textureRect;
                float w = sprite.texture.width;
                float h = sprite.texture.height;
                // Guards each division below against a zero size.
                if (w <= 0f || h <= 0f || tr.width <= 0f || tr.height <= 0f) return;

                // The final true blends by alpha, so transparent parts of an icon show the tile
                // behind them.
                GUI.DrawTextureWithTexCoords(rect, sprite.texture,
                    new Rect(tr.x / w, tr.y / h, tr.width / w, tr.height / h), true);
            }
            catch
            {
                // An unreadable sprite is a blank tile, not an open exception.
            }
        }

        // --- Log ------------------------------------------------------------------

        private void DrawLog(Rect r)
        {
            // A thin brass rule down the left edge separates the log from the body.
            Theme.Fill(new Rect(r.x, r.y, 1f, r.height), new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.35f));
            Rect content = new Rect(r.x + 16f, r.y, r.width - 16f, r.height);
            string title = Theme.Spaced("Log");
            float titleW = Theme.Heading.CalcSize(new GUIContent(title)).x;
            GUI.Label(new Rect(content.x, content.y, titleW + 10f, 18f), title, Theme.Heading);
            Theme.Hairline(new Rect(content.x + titleW + 14f, content.y + 9f, content.width - titleW - 20f, 1f), 0.28f);

            // The scrollback box leaves 80 px below it for the command line and the Clear button.
            Rect box = new Rect(content.x, content.y + RowCtrlH, content.width - 6f, content.height - RowCtrlH - 80f);
            Theme.Fill(box, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.55f));
            Theme.Outline(box, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.6f), 1f);

            Rect inner = new Rect(box.x + 10f, box.y + 8f, box.width - 18f, box.height - 16f);

            // The mirror's current lines, oldest first, re-read on every draw.
            IList<string> lines = ConsoleMirror.Snapshot;
            // Total height is measured with the same style, width and 2 px spacing as the drawing
            // loop below, so the scroll extent matches what is drawn.
            float height = 0f;
            for (int i = 0; i < lines.Count; i++)
                height += Theme.MonoDim.CalcHeight(new GUIContent(lines[i]), inner.width - 14f) + 2f;

            // Only a new revision pulls the view to the bottom; between revisions the user's own
            // scroll position is kept.
            if (ConsoleMirror.Revision != _seenRevision)
            {
                _seenRevision = ConsoleMirror.Revision;
                // Example: 900 px of lines in a 400 px box puts the offset at 500, the last
                // screenful; when everything fits it is 0.
                _logScroll.y = Mathf.Max(0f, height - inner.height);
            }

            // The content is at least the box's height so a short log does not collapse the view.
            _logScroll = GUI.BeginScrollView(inner, _logScroll,
                new Rect(0f, 0f, inner.width - 14f, Mathf.Max(height, inner.height)),
                GUIStyle.none, Theme.ScrollbarV);

            float y = 0f;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                // Same measure as the total above; if the two differ, the scroll extent and the
                // drawn lines part.
                float lineH = Theme.MonoDim.CalcHeight(new GUIContent(line), inner.width - 14f) + 2f;
                // Typed lines read in brass, results read dim, so this reads as a console
                // at a glance instead of one undifferentiated column.
                GUIStyle style = new GUIStyle(line.StartsWith("> ") ? Theme.MonoEcho : i == lines.Count - 1 ? Theme.Mono : Theme.MonoDim)
                { wordWrap = true, alignment = TextAnchor.UpperLeft };
                // The style just above prints echoed lines ("> ...") in the echo colour and the
                // newest other line in Mono, the rest dim, so the latest result stands out.
                GUI.Label(new Rect(0f, y, inner.width - 14f, lineH), line, style);
                y += lineH;
            }

            GUI.EndScrollView();

            // The command line sits 10 px under the scrollback, spanning the same width.
            DrawCommandLine(new Rect(content.x, box.yMax + 10f, content.width - 6f, 30f));

            // Pinned to the bottom of the log column, under the command line.
            if (GUI.Button(new Rect(content.x, r.yMax - Btn.H, CellMin, RowCtrlH), "Clear", Theme.BtnSmall))
                ConsoleMirror.Clear();
        }

        // Enter runs, Up and Down walk history, Tab completes.
        private void DrawCommandLine(Rect r)
        {
            Event e = Event.current;
            // Read before the field is drawn, so the key handling below uses the focus as it stood
            // going into this event.
            bool focused = GUI.GetNameOfFocusedControl() == CmdControl;

            bool run = false;
            // Keys are handled before the TextField, and Use() marks each one used, so the field
            // never sees Return, the arrows or Tab.
            if (focused && e.type == EventType.KeyDown)
            {
                switch (e.keyCode)
                {
                    case KeyCode.Return:
                    case KeyCode.KeypadEnter:
                        // Running is deferred until after the field has been drawn, at the bottom
                        // of this method.
                        run = true; e.Use(); break;
                    // Up goes back in time: +1 moves to an older entry.
                    case KeyCode.UpArrow: StepHistory(1); e.Use(); break;
                    case KeyCode.DownArrow: StepHistory(-1); e.Use(); break;
                    case KeyCode.Tab: Complete(); e.Use(); break;
                    case KeyCode.Escape:
                        // Swallowed here, so the one press does not close the panel twice.
                        e.Use();
                        SetOpen(false);
                        return;
                }
                // A Tab keydown also carries a '\t' character, which would otherwise be
                // typed into the command line on top of completing.
                if (e.character == '\t') e.Use();
            }

            Theme.Fill(r, Theme.Carve);
            Theme.Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f),
                new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, focused ? 0.9f : 0.4f));
            GUI.Label(new Rect(r.x + 8f, r.y, 16f, r.height), ">", Theme.MonoEcho);

            // Names the next control, the TextField, so focus can be tested and set by CmdControl.
            GUI.SetNextControlName(CmdControl);
            string next = GUI.TextField(new Rect(r.x + 22f, r.y, r.width - 30f, r.height), _cmd, Theme.CommandLine);
            // Any edit ends the current Tab cycle, so the next Tab completes from what was typed.
            if (next != _cmd) { _cmd = next; _completionStem = null; }

            // Focus is requested after the field exists, which GUI.FocusControl needs in order to
            // find it.
            if (_focusCmd)
            {
                _focusCmd = false;
                GUI.FocusControl(CmdControl);
            }

            // Move the caret to the end once, a frame after a history recall.
            if (_caretToEnd && GUI.GetNameOfFocusedControl() == CmdControl)
            {
                // Cleared first, so the caret is moved once, not on every draw.
                _caretToEnd = false;
                // IMGUI has no public cursor setter, but the edit buffer it uses for the
                // focused control is recoverable. Fail silent if a future build moves it.
                TextEditor ed = GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl) as TextEditor;
                // If the TextEditor cannot be found the caret stays where it was; nothing else
                // depends on this step.
                if (ed != null)
                {
                    // Copying _cmd into the editor keeps the editor's text and the caret index in
                    // step, since the editor can still hold the text from before the recall.
                    ed.text = _cmd;
                    ed.cursorIndex = _cmd.Length;
                    ed.selectIndex = _cmd.Length;
                }
            }

            // Whitespace-only input does nothing, though Return was still used above.
            if (run && !string.IsNullOrEmpty(_cmd.Trim()))
            {
                string typed = _cmd.Trim();
                // Stored trimmed, so history recalls never carry stray spaces.
                _cmdHistory.Add(typed);
                // Back to a fresh line, so the next Up starts from the newest entry.
                _historyPos = -1;
                _completionStem = null;
                _cmd = string.Empty;
                // Run echoes the command and hands it to the game's console.
                Run(typed);
                // Focus returns to the command line so another command can be typed straight away.
                _focusCmd = true;
            }
        }

        /// <summary>
        /// Walks history one step and puts that entry in the field. Example with history a, b, c:
        /// Up shows c, Up again b, Down c, Down again an empty line; more Ups than entries stay at
        /// a.
        /// </summary>
        private void StepHistory(int direction)
        {
            // With no history, the arrows change nothing.
            if (_cmdHistory.Count == 0) return;
            // Clamped between -1, the empty line, and the oldest entry.
            _historyPos = Mathf.Clamp(_historyPos + direction, -1, _cmdHistory.Count - 1);
            _cmd = _historyPos < 0 ? string.Empty : _cmdHistory[_cmdHistory.Count - 1 - _historyPos];
            _completionStem = null;
            _caretToEnd = true;
        }

        // First word, then the command's own options. Repeatable: a second Tab moves on.
        // Keeps the leading text and replaces only what Tab is acting on.
        private void Complete()
        {
            // Read through reflection on every Tab press; a null result means completion does
            // nothing.
            Dictionary<string, Terminal.ConsoleCommand> commands = CommandRegistry();
            if (commands == null) return;

            string typed = _cmd ?? string.Empty;
            // The last space splits the line: everything before it is kept, and only the last word
            // is completed.
            int split = typed.LastIndexOf(' ');

            // No space yet, so the whole line is a command name being completed.
            if (split < 0)
            {
                // The stem is fixed on the first press of a cycle; later presses match against it,
                // not against the name the previous press filled in.
                if (_completionStem == null)
                {
                    _completionStem = typed;
                    _completionIndex = 0;
                }

                List<string> names = new List<string>();
                foreach (string name in commands.Keys)
                    if (name.StartsWith(_completionStem, StringComparison.OrdinalIgnoreCase))
                        names.Add(name);
                if (names.Count == 0) return;

                // Sorted so repeated presses go through the matches in a steady order.
                names.Sort(StringComparer.OrdinalIgnoreCase);
                // The modulo wraps the cycle: with three matches, the fourth press gives the first
                // again, since 3 % 3 = 0.
                _cmd = names[_completionIndex % names.Count];
                _completionIndex++;
                _caretToEnd = true;
                return;
            }

            // Example: "a b c" gives head "a b" and partial "c"; only "c" is replaced.
            string head = typed.Substring(0, split);
            string partial = typed.Substring(split + 1);
            // The registry is looked up with the first word lower-cased.
            string verb = typed.Split(' ')[0].ToLowerInvariant();

            // A command's options are whatever its GetTabOptions returns on this build,
            // so they are read fresh every time rather than cached.
            if (!commands.TryGetValue(verb, out Terminal.ConsoleCommand command) || command == null) return;
            // Options are read on every press, with nothing cached between presses.
            List<string> options;
            // An exception from GetTabOptions counts as there being no options.
            try { options = command.GetTabOptions(); } catch { return; }
            if (options == null || options.Count == 0) return;

            if (_completionStem == null)
            {
                _completionStem = partial;
                _completionIndex = 0;
            }

            List<string> matches = new List<string>();
            foreach (string option in options)
                if (!string.IsNullOrEmpty(option) &&
                    option.StartsWith(_completionStem, StringComparison.OrdinalIgnoreCase))
                    matches.Add(option);
            if (matches.Count == 0) return;

            matches.Sort(StringComparer.OrdinalIgnoreCase);
            // The kept head plus one space plus the chosen option; the cycle then moves on exactly
            // as for names.
            _cmd = head + " " + matches[_completionIndex % matches.Count];
            _completionIndex++;
            _caretToEnd = true;
        }

        /// <summary>
        /// Reads the static commands field of Terminal by reflection. It returns null when the
        /// field is not found, holds another type, or reading it throws.
        /// </summary>
        private static Dictionary<string, Terminal.ConsoleCommand> CommandRegistry()
        {
            try
            {
                FieldInfo field = AccessTools.Field(typeof(Terminal), "commands");
                // GetValue(null) reads the field as a static; 'as' turns a value of any other type
                // into null.
                return field == null ? null : field.GetValue(null) as Dictionary<string, Terminal.ConsoleCommand>;
            }
            catch
            {
                return null;
            }
        }

        // --- Player ---------------------------------------------------------------

        private void DrawPlayer(Rect r)
        {
            // Null before the local character exists; every mode toggle then reads as off.
            Player me = Player.m_localPlayer;

            float y = r.y;
            y = SectionHead(r, y, "Modes");
            float x = r.x;
            // A separate y for the toggle run, because NextSlot moves it down when a row wraps; y
            // below is derived from wherever the run ended.
            float toggleY = y;
            // Each mode button shows the game's current state and sends its command, which
            // switches that mode.
            Toggle(r, ref x, ref toggleY, "God", me != null && me.InGodMode(), "god");
            Toggle(r, ref x, ref toggleY, "Ghost", me != null && me.InGhostMode(), "ghost");
            Toggle(r, ref x, ref toggleY, "Fly", me != null && me.IsDebugFlying(), "fly");
            // Debug reads the static Player.m_debugMode, so it does not need the local player.
            Toggle(r, ref x, ref toggleY, "Debug", Player.m_debugMode, "debugmode");

            // No Cost does not send a command here; it opens or closes the popup where the local
            // toggle and other players' grants live.
            if (LocalToggle(r, ref x, ref toggleY, "No Cost", me != null && me.NoCostCheat())) _noCostOpen = !_noCostOpen;
            if (LocalToggle(r, ref x, ref toggleY, "Reinforce", Reinforce.Active)) Reinforce.Toggle();
            // A panel setting held in config; the switch is logged so the log shows when it
            // changed.
            if (LocalToggle(r, ref x, ref toggleY, "No Weather Damage", HighseatPlugin.NoWeatherDamage.Value))
            {
                HighseatPlugin.NoWeatherDamage.Value = !HighseatPlugin.NoWeatherDamage.Value;
                HighseatPlugin.Log.LogInfo("No Weather Damage " +
                    (HighseatPlugin.NoWeatherDamage.Value ? "ON" : "OFF") + ".");
            }
            // The next section starts 18 px below the last toggle row, however many rows wrapping
            // made.
            y = toggleY + Btn.H + 18f;
            // A note, not a second line of buttons: what Reinforce does and does not cover.
            GUI.Label(new Rect(r.x, y - 8f, r.width, 18f),
                Reinforce.Active
                    ? "Reinforce is ON: pieces you place now ignore stability and take no damage. Hammer still removes them."
                    : "Reinforce: while on, everything you build ignores stability and never breaks. Only affects pieces placed while it is on.",
                Theme.Small);
            // Each note line takes 20 to 22 px; the labels draw 8 px above y.
            y += 20f;
            GUI.Label(new Rect(r.x, y - 8f, r.width, 18f),
                "No Weather Damage: no rain, ash or snow wear. Remembered between sessions. Collapse, lava and raids still apply.",
                Theme.Small);
            y += 22f;

            y = SectionHead(r, y, "Actions");
            x = r.x;
            // Verb places buttons in a single row with no wrapping, unlike the toggles above.
            x = Verb(x, y, "Heal", "heal");
            x = Verb(x, y, "Reset Food", "puke");
            x = Verb(x, y, "Kill Nearby", "killall");
            x = Verb(x, y, "Remove Drops", "removedrops");
            Verb(x, y, "Position", "pos");
            y += IconSize;

            y = SectionHead(r, y, "Skills");

            // The names are built once; the skill list is an enum, so it does not change after
            // that.
            EnsureSkillNames();
            // With no skill names, the whole skills row is left out; y still advances.
            if (_skillNames != null && _skillNames.Length > 0)
            {
                // IMGUI has no dropdown control, so the list is a popup of our own.
                _skillBtnRect = new Rect(r.x, y, 250f, Btn.H);
                // The rect is kept in a field because DrawSkillDropdown runs later, outside this
                // method, and places the list under it.
                if (GUI.Button(_skillBtnRect, _skillNames[_skillIndex] + "        ▼", Theme.Btn))
                    _skillOpen = !_skillOpen;

                Stepper(new Rect(r.x + 268f, y + 4f, 170f, RowCtrlH), "Levels", ref _skillAmount, 1, 100);
                // Sends "raiseskill <name> <levels>", for example "raiseskill <name> 10", with the
                // enum name spelled exactly as the array holds it.
                if (KeyButton(new Rect(r.x + 462f, y, 150f, Btn.H), "Raise Skill"))
                    Run("raiseskill " + _skillNames[_skillIndex] + " " + _skillAmount);
            }
            // The skills row takes 56 px whether or not it was drawn.
            y += 56f;

            y = SectionHead(r, y, "Teleport");
            GUI.Label(new Rect(r.x, y + 4f, 16f, RowCtrlH), "X", Theme.Dim);
            _gotoX = GUI.TextField(new Rect(r.x + 20f, y + 4f, 94f, RowCtrlH), _gotoX, Theme.Field);
            GUI.Label(new Rect(r.x + 130f, y + 4f, 16f, RowCtrlH), "Z", Theme.Dim);
            _gotoZ = GUI.TextField(new Rect(r.x + 150f, y + 4f, 94f, RowCtrlH), _gotoZ, Theme.Field);
            // Non-numbers become 0: "12.5" and "abc" both fail integer parsing, so either sends a
            // 0 for that axis.
            if (KeyButton(new Rect(r.x + 264f, y, 150f, Btn.H), "Teleport"))
                Run("goto " + SafeInt(_gotoX, 0) + " " + SafeInt(_gotoZ, 0));
        }

        /// <summary>
        /// The skill list popup, drawn by DrawWindow after the body so it sits above it.
        /// </summary>
        private void DrawSkillDropdown()
        {
            if (_skillNames == null || _skillNames.Length == 0) return;

            // Opens below the button; only the rows that fit are shown, the rest scroll.
            const float rowH = 28f;
            // Example: 40 skills at 28 px plus 6 is 1126, capped to 300, so the rest scrolls.
            float height = Mathf.Min(300f, _skillNames.Length * rowH + 6f);
            // Directly under the button and just as wide.
            Rect popup = new Rect(_skillBtnRect.x, _skillBtnRect.yMax + 3f, _skillBtnRect.width, height);
            // A 2 px dark border behind the popup as a shadow.
            Theme.Fill(new Rect(popup.x - 2f, popup.y - 2f, popup.width + 4f, popup.height + 4f),
                new Color(0f, 0f, 0f, 0.8f));
            Theme.Fill(popup, Theme.StoneHi);
            Theme.Outline(popup, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.8f), 1f);

            Rect inner = new Rect(popup.x + 3f, popup.y + 3f, popup.width - 6f, popup.height - 6f);
            // The list content is the full height of all the names, so every name can be scrolled
            // to.
            _skillScroll = GUI.BeginScrollView(inner, _skillScroll,
                new Rect(0f, 0f, inner.width - 14f, _skillNames.Length * rowH), GUIStyle.none, Theme.ScrollbarV);
            for (int i = 0; i < _skillNames.Length; i++)
            {
                Rect row = new Rect(0f, i * rowH, inner.width - 14f, rowH);
                bool here = i == _skillIndex;
                if (here)
                    Theme.Fill(row, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.22f));
                else if (row.Contains(Event.current.mousePosition))
                    Theme.Fill(row, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.85f));
                // Picking a row selects that skill and closes the popup in the same click.
                if (GUI.Button(row, _skillNames[i], here ? Theme.LinkOn : Theme.Row))
                {
                    _skillIndex = i;
                    _skillOpen = false;
                }
            }
            // The outside-click test comes after the rows, so a click a row's button has already
            // used no longer reads as MouseDown here.
            GUI.EndScrollView();

            // Clicking outside the popup and its button closes it.
            if (Event.current.type == EventType.MouseDown &&
                !popup.Contains(Event.current.mousePosition) &&
                !_skillBtnRect.Contains(Event.current.mousePosition))
                _skillOpen = false;
        }

        // --- World ----------------------------------------------------------------

        private void DrawWorld(Rect r)
        {
            float y = r.y;

            y = SectionHead(r, y, "Time of Day");
            // The slider only sets the panel's own value; nothing reaches the world until Apply.
            _timeOfDay = GUI.HorizontalSlider(new Rect(r.x, y + 8f, 320f, 16f), _timeOfDay, 0f, 1f);
            // Two decimals, as Apply will send it.
            GUI.Label(new Rect(r.x + 340f, y, 60f, RowCtrlH), _timeOfDay.ToString("0.00", CultureInfo.InvariantCulture), Theme.BodyHi);
            // Sends the same two-decimal text as shown: 0.5 is sent as "tod 0.50".
            if (KeyButton(new Rect(r.x + 404f, y - 2f, 110f, 30f), "Apply"))
                Run("tod " + _timeOfDay.ToString("0.00", CultureInfo.InvariantCulture));
            // "tod -1" is sent for Resume Normal.
            if (TextButton(new Rect(r.x + 528f, y, 130f, 30f), "Resume Normal",
                Theme.Small, TextAlign.Left)) Run("tod -1");
            GUI.Label(new Rect(r.x, y + 30f, 460f, 18f), "0.00 midnight   0.25 dawn   0.50 midday   0.75 dusk", Theme.Small);
            y += 62f;

            y = SectionHead(r, y, "Time Skip");
            // skiptime is seconds.
            Stepper(new Rect(r.x, y + 2f, 170f, RowCtrlH), "Seconds", ref _skipSeconds, 1, 100000);
            if (KeyButton(new Rect(r.x + 190f, y, 110f, 30f), "Skip"))
                Run("skiptime " + _skipSeconds);
            // Always 1800 seconds, whatever the stepper holds.
            if (TextButton(new Rect(r.x + 314f, y, 120f, 30f), "Skip One Day",
                Theme.Small, TextAlign.Left)) Run("skiptime 1800");
            y += 46f;

            y = SectionHead(r, y, "Weather");
            // The list is at most 430 wide; the Reset Weather button sits to its right at x + 456.
            Rect env = new Rect(r.x, y, Mathf.Min(430f, r.width), r.yMax - y - 6f);
            // Null before the environment manager exists; the list is then replaced by a note.
            EnvMan em = EnvMan.instance;

            if (em != null && em.m_environments != null)
            {
                // The content height counts every entry, including the unnamed ones the loop
                // skips.
                _envScroll = GUI.BeginScrollView(env, _envScroll,
                    new Rect(0f, 0f, env.width - 16f, Mathf.Max(em.m_environments.Count * RowCtrlH, env.height)),
                    GUIStyle.none, Theme.ScrollbarV);
                float ey = 0f;
                foreach (EnvSetup setup in em.m_environments)
                {
                    // Unnamed entries are skipped, since there would be no name to send to env.
                    if (setup == null || string.IsNullOrEmpty(setup.m_name)) continue;
                    Rect row = new Rect(0f, ey, env.width - 16f, 24f);
                    if (row.Contains(Event.current.mousePosition))
                        Theme.Fill(row, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.6f));
                    // The name is all an admin reads here.
                    if (GUI.Button(row, setup.m_name, Theme.Link)) Run("env " + setup.m_name);
                    // Rows step by RowCtrlH though each is only 24 px tall, leaving a 2 px gap.
                    ey += RowCtrlH;
                }
                GUI.EndScrollView();
            }
            else
                GUI.Label(new Rect(r.x, y, ModListW, 20f), "Environment list unavailable.", Theme.Dim);

            // Always shown, even when the list is unavailable.
            if (TextButton(new Rect(r.x + 456f, y, 150f, 30f), "Reset Weather",
                Theme.Small, TextAlign.Left)) Run("resetenv");
        }

        // --- Server ---------------------------------------------------------------

        private void DrawServer(Rect r)
        {
            // Null while not connected; PlayerCount handles that.
            ZNet znet = ZNet.instance;

            float y = r.y;
            y = SectionHead(r, y, "Achievements");

            // Both flags are read on every draw, so the status box follows changes made from
            // anywhere.
            bool confirmed = CheatsConfirmed();
            bool restored = AchievementsRestored();

            GUI.Label(new Rect(r.x, y, r.width - 20f, 19f), "Cheat commands are refused until this character is confirmed as cheated.", Theme.Dim);
            GUI.Label(new Rect(r.x, y + 19f, r.width - 20f, 19f), "Confirming is permanent. It also blocks achievements, which you can turn back on here.", Theme.Dim);
            y += 50f;

            // A box split down the middle: cheat status on the left, achievements on the right.
            Rect statBox = new Rect(r.x, y, 470f, 54f);
            Theme.Fill(statBox, new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 0.5f));
            Theme.Outline(statBox, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.55f), 1f);
            Theme.Fill(new Rect(statBox.x + statBox.width * 0.5f, statBox.y + 10f, 1f, statBox.height - 20f),
                new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.7f));
            Stat(new Rect(statBox.x + 20f, statBox.y + 9f, statBox.width * 0.5f - 32f, 38f),
                "Cheats", confirmed ? "Confirmed" : "Not Confirmed", confirmed ? Theme.Good : Theme.Warn);
            Stat(new Rect(statBox.x + statBox.width * 0.5f + 20f, statBox.y + 9f, statBox.width * 0.5f - 32f, 38f),
                "Achievements", restored ? "Enabled" : "Blocked", restored ? Theme.Good : Theme.Muted);
            y += 70f;

            // Says what Valheim reports and then offers only what can still do something.
            string owner = CheatFlagOwner();

            // At most one of three things is offered: a warning that another mod owns the cheat
            // flag, the Confirm button, or the achievements toggle once confirmed.
            if (owner != null)
            {
                // A copy of Small so the warning colour does not change the shared style.
                GUIStyle warn = new GUIStyle(Theme.Small) { normal = { textColor = Theme.Warn } };
                GUI.Label(new Rect(r.x, y + 2f, r.width - 20f, 19f), owner +
                    " is overriding Valheim's cheat flag, so Cheats will read Not Confirmed whatever you do here.", warn);
                GUI.Label(new Rect(r.x, y + 21f, r.width - 20f, 19f), "Mods that do this also remove the gate, so nothing needs confirming. Uninstall it to hand this back to Highseat.", Theme.Small);
            }
            else if (!confirmed)
            {
                if (KeyButton(new Rect(r.x, y, 210f, Btn.H), "Confirm Cheats")) Run("confirmcheats");
                GUI.Label(new Rect(r.x + 228f, y + 8f, r.width - 252f, 20f),
                    "Required once before anything will spawn.", Theme.Small);
            }
            else
            {
                // Sends 0 to block achievements when they are enabled and 1 to enable them when
                // blocked; AchievementsRestored reads the result back from the player.
                if (GUI.Button(new Rect(r.x, y, 240f, Btn.H), restored ? "Block Achievements" : "Restore Achievements",
                    restored ? Theme.BtnOn : Theme.Btn))
                    Run("yesiuseddevcommandsbutiwantmyachievementsanyway " + (restored ? "0" : "1"));
                GUI.Label(new Rect(r.x + 258f, y + 8f, r.width - 282f, 20f),
                    restored ? "Achievements can unlock here despite cheats." : "Cheating blocked achievements. This turns them back on.", Theme.Small);
            }
            y += 58f;

            y = SectionHead(r, y, "Server");

            if (KeyButton(new Rect(r.x, y, 140f, 32f), "Force Save"))
                Run("save");

            // Only flips the config value; the button reads the state back from config on the next
            // draw.
            bool vanilla = HighseatPlugin.VanillaConsole.Value;
            if (GUI.Button(new Rect(r.x + 160f, y, 330f, Btn.H),
                "Also Open Valheim's Text Console", vanilla ? Theme.BtnOn : Theme.Btn))
                HighseatPlugin.VanillaConsole.Value = !vanilla; // the patch applies this live

            // -1 means the list could not be read, so the button shows no count.
            int playerCount = PlayerCount(znet);
            if (GUI.Button(new Rect(r.x + 510f, y, 190f, Btn.H),
                playerCount >= 0 ? "Players (" + playerCount + ")" : "Players",
                _playersOpen ? Theme.BtnOn : Theme.Btn))
                _playersOpen = !_playersOpen;
            y += 52f;

            // The options list takes the rest of the body below the buttons.
            DrawServerOptions(new Rect(r.x, y, r.width, r.yMax - y));
        }

        /// <summary>
        /// The connected player count, or -1 when there is no ZNet, no list, or reading it throws.
        /// </summary>
        private static int PlayerCount(ZNet znet)
        {
            try
            {
                var players = znet != null ? znet.GetPlayerList() : null;
                return players == null ? -1 : players.Count;
            }
            catch
            {
                return -1;
            }
        }

        // A row per option, grouped by what the game itself groups it by, live on the
        // server and saved into the world.

        private void DrawServerOptions(Rect r)
        {
            // Draws the server options as grouped rows. Edits are collected by ServerOptions and
            // sent only by Save; Revert drops them.
            string title = Theme.Spaced("Server Settings");
            float tw = Theme.Heading.CalcSize(new GUIContent(title)).x;
            GUI.Label(new Rect(r.x, r.y, tw + 8f, 18f), title, Theme.Heading);
            float ruleX = r.x + tw + 14f;
            // 320 px at the right is kept for the Save and Revert buttons; the rule is drawn only
            // if more than 20 px are left.
            float ruleW = r.width - tw - 14f - 320f;
            if (ruleW > 20f) Theme.Hairline(new Rect(ruleX, r.y + 9f, ruleW, 1f), 0.28f);

            float top = r.y + RowCtrlH;

            if (!ServerOptions.Available)
            {
                GUI.Label(new Rect(r.x, top, r.width - 20f, 20f), "Waiting for the world to finish loading.", Theme.Dim);
                return;
            }
            ServerOptions.Prune();
            // Read once, so the label, the enabled state and the style all agree for this draw.
            int edits = ServerOptions.EditCount;

            // Applying and saving are two acts here, so they read as two acts. The count is
            // what makes the button name what it will change. An overlay that disabled the tab
            // keeps it disabled.
            bool wasEnabled = GUI.enabled;
            // Both Save and Revert are disabled while there are no edits.
            GUI.enabled = wasEnabled && edits > 0;
            // The label names the count: one edit reads "Save 1 Change", three read "Save 3
            // Changes", none "Saved".
            if (GUI.Button(new Rect(r.xMax - 200f, r.y - 8f, 200f, Btn.H),
                edits > 0 ? "Save " + edits + " Change" + (edits == 1 ? "" : "s") : "Saved",
                edits > 0 ? Theme.BtnPrimary : Theme.Btn))
            {
                // Apply returns how many options it wrote; that count is logged, and the world is
                // then saved.
                int written = ServerOptions.Apply();
                // Starts the 2.5 s confirmation shown beside the note below.
                _lastSaveAt = Time.realtimeSinceStartup;
                HighseatPlugin.Log.LogInfo("Applied " + written + " server option(s).");
                Run("save");
            }
            if (GUI.Button(new Rect(r.xMax - 310f, r.y - 8f, 100f, Btn.H), "Revert", Theme.Btn))
                ServerOptions.Revert();
            // Restores whatever the body had, which the overlay may have set to disabled.
            GUI.enabled = wasEnabled;

            GUI.Label(new Rect(r.x, top, r.width - 320f - 20f, 18f), "Applied immediately for everyone and saved into the world. Name, port and password are launch arguments and cannot be changed from here.", Theme.Small);
            // The confirmation shows for 2.5 s after Save, timed from _lastSaveAt.
            if (Time.realtimeSinceStartup - _lastSaveAt < 2.5f)
            {
                GUIStyle echo = new GUIStyle(Theme.SmallRight) { normal = { textColor = Theme.Good } };
                GUI.Label(new Rect(r.xMax - 320f, top, 320f, 18f), "Sent to the server.", echo);
            }
            top += 24f;

            Rect area = new Rect(r.x, top, r.width, r.yMax - top - 4f);
            // Under 60 px the list is not drawn at all.
            if (area.height < 60f) return;

            // Counted the same way they are drawn, header included, since a header is as
            // tall as a row.
            ServerOption[] options = ServerOptions.All;
            // The scrollbar's width and margin are taken off so rows end before the bar.
            float scrollbarW = Theme.ScrollbarV.fixedWidth + Theme.ScrollbarV.margin.left;
            float width = area.width - scrollbarW;
            float height = 0f;
            string measuredGroup = null;
            // A new group header is counted wherever the group changes between neighbours, just as
            // the drawing loop puts one. Example: 10 options in 3 groups make 13 rows, 442 px.
            foreach (ServerOption o in options)
            {
                if (o.Group != measuredGroup)
                {
                    measuredGroup = o.Group;
                    height += SettingRowH;
                }
                height += SettingRowH;
            }

            // 8 px of spare at the bottom, and never shorter than the view.
            _optionScroll = GUI.BeginScrollView(area, _optionScroll,
                new Rect(0f, 0f, width, Mathf.Max(height + 8f, area.height)), GUIStyle.none, Theme.ScrollbarV);

            float y = 0f;
            string lastGroup = null;
            foreach (ServerOption o in options)
            {
                // A header is drawn each time the group differs from the previous option's, so a
                // group that appears twice apart gets two headers, as the measure above counted.
                if (o.Group != lastGroup)
                {
                    lastGroup = o.Group;
                    GUI.Label(new Rect(0f, y + 10f, 340f, 18f), Theme.Spaced(lastGroup), Theme.Heading);
                    float groupW = Theme.Heading.CalcSize(new GUIContent(Theme.Spaced(lastGroup))).x;
                    // The rule runs from after the group name to the row's right edge.
                    Theme.Hairline(new Rect(groupW + 14f, y + 19f, width - groupW - 14f, 1f), 0.28f);
                    y += SettingRowH;
                }

                DrawOptionRow(new Rect(0f, y, width, SettingRowH), o);
                y += SettingRowH;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// One option row: label, an editor for its kind, a Default link when it differs from
        /// default, and help text if room remains. Every change goes through ServerOptions.Set.
        /// </summary>
        private void DrawOptionRow(Rect row, ServerOption o)
        {
            // Edited rows get a brighter label and a brass bar at the left edge.
            bool edited = ServerOptions.IsEdited(o);
            // The value as edited, which Save will send.
            int value = ServerOptions.Current(o);
            bool atDefault = value == o.DefaultValue;

            if (row.Contains(Event.current.mousePosition))
                Theme.Fill(row, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.4f));
            if (edited) Theme.Fill(new Rect(row.x, row.y + 4f, 2f, row.height - 8f), Theme.BrassHi);

            GUI.Label(new Rect(row.x + 12f, row.y, 250f, row.height), o.Label, edited ? Theme.BodyHi : Theme.Body);

            float cx = row.x + 250f + 12f;
            // Toggles are held as integers, 0 for off and anything else for on; a click sets the
            // opposite, 0 or 1.
            if (o.Kind == OptionKind.Toggle)
            {
                bool on = value != 0;
                if (GUI.Button(new Rect(cx, row.y + 2f, 110f, 30f), on ? "On" : "Off", on ? Theme.BtnOn : Theme.Btn))
                    ServerOptions.Set(o, on ? 0 : 1);
            }
            else
            {
                // Moves by the option's own step; the value sent is value - Step, and any bounds
                // are up to ServerOptions.Set.
                if (TextButton(new Rect(cx, row.y + 4f, 24f, RowCtrlH), "-", Theme.Link, TextAlign.Center))
                    ServerOptions.Set(o, value - o.Step);

                Rect field = new Rect(cx + 28f, row.y + 4f, 62f, RowCtrlH);
                Theme.Fill(field, Theme.Carve);
                // The field shows the current value, so the buffered text is the value itself.
                string text = value.ToString(CultureInfo.InvariantCulture);
                // Any change to the field is applied at once: an empty field sets Min, digits set
                // that number, and text that does not parse changes nothing and is replaced by the
                // value on the next draw.
                string typed = GUI.TextField(field, text, Theme.Field);
                if (typed != text)
                {
                    if (typed.Length == 0) ServerOptions.Set(o, o.Min);
                    else if (int.TryParse(typed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                        ServerOptions.Set(o, n);
                }

                if (TextButton(new Rect(cx + 94f, row.y + 4f, 24f, RowCtrlH), "+", Theme.Link, TextAlign.Center))
                    ServerOptions.Set(o, value + o.Step);

                // Percent options show a % sign after the field.
                if (o.Kind == OptionKind.Percent)
                    GUI.Label(new Rect(cx + 122f, row.y, 24f, row.height), "%", Theme.Dim);
            }

            // 250 px label column plus 190 px of controls plus 12, so the Default link lines up on
            // every row.
            float defaultX = row.x + 250f + 190f + 12f;
            if (!atDefault && TextButton(new Rect(defaultX, row.y + 4f, 70f, RowCtrlH), "Default", Theme.Small, TextAlign.Left))
                ServerOptions.Set(o, o.DefaultValue);

            float noteX = defaultX + 82f;
            // Help text is drawn only when more than 80 px remain.
            if (row.xMax - noteX > 80f)
                GUI.Label(new Rect(noteX, row.y, row.xMax - noteX - 6f, row.height), o.Help, Theme.Small);
        }

        // --- No Cost --------------------------------------------------------------

        /// <summary>
        /// One list, you on top: your own No Cost toggle, then every other player, who
        /// can be granted or revoked free building.
        /// </summary>
        private void DrawNoCostOverlay(Rect inner)
        {
            // The player list is read fresh on every draw; a failure is logged each time and the
            // list is treated as empty.
            List<ZNet.PlayerInfo> players = null;
            try
            {
                ZNet znet = ZNet.instance;
                players = znet != null ? znet.GetPlayerList() : null;
            }
            catch (Exception ex)
            {
                HighseatPlugin.Log.LogWarning("Could not read player list: " + ex.Message);
            }

            // Up to 620 by 460, kept 40 px narrower and 60 px shorter than the content, and
            // centred in it.
            float w = Mathf.Min(620f, inner.width - 40f);
            float h = Mathf.Min(460f, inner.height - 60f);
            Rect modal = new Rect(inner.x + (inner.width - w) * 0.5f, inner.y + (inner.height - h) * 0.5f, w, h);

            // A dark border 3 px wide behind the modal.
            Theme.Fill(new Rect(modal.x - 3f, modal.y - 3f, modal.width + 6f, modal.height + 6f), new Color(0f, 0f, 0f, 0.82f));
            Theme.Fill(modal, Theme.Stone);
            Theme.Outline(modal, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.8f), 1f);

            GUI.Label(new Rect(modal.x + 18f, modal.y + 20f, 340f, 20f), Theme.Spaced("No Cost"), Theme.Heading);
            // This popup has no outside-click test. Close is the only way it is dismissed, since
            // the Player tab is disabled while it shows and switching tabs leaves it set.
            if (GUI.Button(new Rect(modal.xMax - 110f, modal.y + 13f, 92f, Btn.H), "Close", Theme.Btn))
                _noCostOpen = false;
            Theme.Hairline(new Rect(modal.x + 18f, modal.y + 58f, modal.width - 36f, 1f), 0.28f);

            Player local = Player.m_localPlayer;
            float rowY = modal.y + 70f;
            GUI.Label(new Rect(modal.x + 18f, rowY + 6f, 240f, 22f), "You", Theme.Body);
            // Sends nocost, which switches the local player's free building; the plate shows the
            // player's current state.
            if (PlateButton(new Rect(modal.xMax - 178f, rowY, 160f, Btn.H), "No Cost", local != null && local.NoCostCheat()))
                Run("nocost");
            rowY += 48f;

            Theme.Hairline(new Rect(modal.x + 18f, rowY, modal.width - 36f, 1f), 0.12f);
            rowY += 10f;

            GUI.Label(new Rect(modal.x + 18f, rowY, modal.width - 36f, 18f),
                "Granted players keep free building until you revoke it. They need Highseat installed.", Theme.Small);
            rowY += 24f;

            // The list takes what is left of the modal under the note.
            Rect area = new Rect(modal.x + 12f, rowY, modal.width - 24f, modal.yMax - rowY - 14f);

            // The local row is drawn even when no other players are reported.
            if (players == null || players.Count == 0)
            {
                GUI.Label(new Rect(area.x + 6f, area.y + 6f, 360f, 20f), "No players reported.", Theme.Dim);
                return;
            }

            // Rows are 46 px apart, and the content is never shorter than the area.
            _noCostScroll = GUI.BeginScrollView(area, _noCostScroll,
                new Rect(0f, 0f, area.width - 16f, Mathf.Max(players.Count * 46f, area.height)),
                GUIStyle.none, Theme.ScrollbarV);

            for (int i = 0; i < players.Count; i++)
            {
                ZNet.PlayerInfo peer = players[i];
                Rect row = new Rect(0f, i * 46f, area.width - 16f, 40f);
                if (row.Contains(Event.current.mousePosition))
                    Theme.Fill(row, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.5f));

                // Reading the platform id can throw; a missing id leaves the row without a Grant
                // button.
                string id = null;
                try { id = peer.m_userInfo.m_id.ToString(); } catch { }

                GUI.Label(new Rect(row.x + 10f, row.y, 250f, row.height), string.IsNullOrEmpty(peer.m_name) ? "(unnamed)" : peer.m_name, Theme.Body);

                float actionY = row.y + (row.height - Btn.H) * 0.5f;
                if (string.IsNullOrEmpty(id))
                {
                    GUI.Label(new Rect(row.xMax - 210f, row.y, 200f, row.height), "no platform id", Theme.Dim);
                }
                else
                {
                    // Grants are keyed by the id's text form; a click sets the opposite state.
                    bool granted = Grants.IsGranted(id);
                    if (PlateButton(new Rect(row.xMax - 178f, actionY, 160f, Btn.H), granted ? "Revoke" : "Grant", granted))
                        Grants.Set(id, !granted);
                }

                Theme.Hairline(new Rect(row.x, row.yMax + 3f, row.width, 1f), 0.12f);
            }

            GUI.EndScrollView();
        }

        // --- Players -------------------------------------------------------------

        private void DrawPlayersOverlay(Rect inner)
        {
            // The kick and ban list. It reads the player list on each draw, like the No Cost
            // popup, and closes on a click outside it.
            List<ZNet.PlayerInfo> players = null;
            try
            {
                ZNet znet = ZNet.instance;
                players = znet != null ? znet.GetPlayerList() : null;
            }
            catch (Exception ex)
            {
                HighseatPlugin.Log.LogWarning("Could not read player list: " + ex.Message);
            }

            // Up to 560 by 420, centred in the content.
            float w = Mathf.Min(560f, inner.width - 40f);
            float h = Mathf.Min(420f, inner.height - 60f);
            Rect modal = new Rect(inner.x + (inner.width - w) * 0.5f, inner.y + (inner.height - h) * 0.5f, w, h);

            Theme.Fill(new Rect(modal.x - 3f, modal.y - 3f, modal.width + 6f, modal.height + 6f), new Color(0f, 0f, 0f, 0.82f));
            Theme.Fill(modal, Theme.Stone);
            Theme.Outline(modal, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.8f), 1f);

            GUI.Label(new Rect(modal.x + 18f, modal.y + 20f, ModListW, 20f), Theme.Spaced("Players"), Theme.Heading);
            if (GUI.Button(new Rect(modal.xMax - 110f, modal.y + 13f, 92f, Btn.H), "Close", Theme.Btn))
                _playersOpen = false;
            Theme.Hairline(new Rect(modal.x + 18f, modal.y + 58f, modal.width - 36f, 1f), 0.28f);

            Rect area = new Rect(modal.x + 12f, modal.y + 68f, modal.width - 24f, modal.height - 80f);

            // With no list, a note is drawn and the outside-click test below still runs.
            if (players == null || players.Count == 0)
            {
                GUI.Label(new Rect(area.x + 6f, area.y + 6f, 320f, 20f), "No players reported.", Theme.Dim);
            }
            else
            {
                _playerScroll = GUI.BeginScrollView(area, _playerScroll,
                    new Rect(0f, 0f, area.width - 16f, Mathf.Max(players.Count * 46f, area.height)),
                    GUIStyle.none, Theme.ScrollbarV);

                for (int i = 0; i < players.Count; i++)
                {
                    ZNet.PlayerInfo peer = players[i];
                    Rect row = new Rect(0f, i * 46f, area.width - 16f, 40f);
                    if (row.Contains(Event.current.mousePosition))
                        Theme.Fill(row, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.5f));

                    GUI.Label(new Rect(row.x + 10f, row.y, 240f, row.height), string.IsNullOrEmpty(peer.m_name) ? "(unnamed)" : peer.m_name, Theme.Body);

                    float actionY = row.y + (row.height - Btn.H) * 0.5f;
                    // The command carries the displayed player name, as shown in the row.
                    if (GUI.Button(new Rect(row.xMax - 212f, actionY, CellMin, Btn.H), "Kick", Theme.Btn))
                        Run("kick " + peer.m_name);
                    // Drawn in the danger style, 106 px from the row's right edge.
                    if (GUI.Button(new Rect(row.xMax - 106f, actionY, CellMin, Btn.H), "Ban", Theme.BtnDanger))
                        Run("ban " + peer.m_name);

                    Theme.Hairline(new Rect(row.x, row.yMax + 3f, row.width, 1f), 0.12f);
                }

                // The outside-click test below runs after the buttons for the same reason as in
                // the skills dropdown: a click a button has used no longer reads as MouseDown.
                GUI.EndScrollView();
            }

            // Clicking outside the popup closes it, the same way the Skills dropdown does.
            if (Event.current.type == EventType.MouseDown &&
                !modal.Contains(Event.current.mousePosition))
                _playersOpen = false;
        }

        // --- Mods -----------------------------------------------------------------

        private void DrawMods(Rect r)
        {
            // Until the mod settings are built, only a note is drawn; nothing below runs.
            if (!ModSettings.EnsureBuilt())
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 24f), "Reading mod configuration.", Theme.Dim);
                return;
            }
            // Run first on every event, before any field draws, so a field that has just lost
            // focus is written before anything reads settings.
            CommitLapsedFocus();
            // Not forced: what was written just now is flushed, and SetOpen forces a full flush on
            // close.
            ModSettings.Flush(force: false);   // what was just edited

            List<ModEntry> mods = ModSettings.Mods;
            if (mods == null || mods.Count == 0)
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 24f), "No mod exposed any settings.", Theme.Dim);
                return;
            }

            float y = SectionHead(r, r.y, "Mods");

            int serverOwned = 0;
            // Counted on every draw so the legend's figure follows the current mods.
            foreach (ModEntry m in mods) if (m.ServerOwned) serverOwned++;

            // Copies of Small with their own colours, so the shared style is left unchanged.
            GUIStyle localMark = new GUIStyle(Theme.Small) { normal = { textColor = Theme.Good } };
            GUIStyle serverMark = new GUIStyle(Theme.Small) { normal = { textColor = Theme.Warn } };
            // The legend: what Local and Server mean in the list below.
            GUI.Label(new Rect(r.x, y, 46f, 18f), "Local", localMark);
            GUI.Label(new Rect(r.x + 48f, y, ModListW, 18f), "yours, applies at once.", Theme.Small);
            GUI.Label(new Rect(r.x + 236f, y, 52f, 18f), "Server", serverMark);
            GUI.Label(new Rect(r.x + 290f, y, r.width - ModListW, 18f),
                "the server's value wins while you are connected. Your edit is still saved and applies when it is not overriding. " +
                serverOwned + " of " + mods.Count + " mods are server-owned.", Theme.Small);
            y += 24f;

            Rect search = new Rect(r.x, y, 288f, 30f);
            Theme.Fill(search, Theme.Carve);
            Theme.Fill(new Rect(search.x, search.yMax - 1f, search.width, 1f),
                new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.45f));
            // No dirty flag is needed here: FilterMods and DrawSettingsPane filter on every draw.
            _modSearch = GUI.TextField(search, _modSearch, Theme.Search);
            if (string.IsNullOrEmpty(_modSearch))
                GUI.Label(new Rect(search.x + 12f, search.y, search.width, search.height), "search mods", Theme.MonoDim);

            // The settings search starts at the settings pane's edge and is at most 360 wide.
            Rect findSettings = new Rect(r.x + ModListW, y, Mathf.Min(360f, r.width - ModListW - 20f), 30f);
            Theme.Fill(findSettings, Theme.Carve);
            Theme.Fill(new Rect(findSettings.x, findSettings.yMax - 1f, findSettings.width, 1f),
                new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.45f));
            _settingSearch = GUI.TextField(findSettings, _settingSearch, Theme.Search);
            if (string.IsNullOrEmpty(_settingSearch))
                GUI.Label(new Rect(findSettings.x + 12f, findSettings.y, findSettings.width, findSettings.height), "search settings", Theme.MonoDim);

            y += 40f;

            List<ModEntry> shown = FilterMods(mods);

            // An empty result stops here, so _modIndex is only clamped when at least one mod is
            // shown.
            if (shown.Count == 0)
            {
                GUI.Label(new Rect(r.x, y, ModListW, 20f), "No mod matches that search.", Theme.Dim);
                return;
            }

            // Keeps the index inside the current filtered list; a narrower search can move the
            // selection to a different mod.
            _modIndex = Mathf.Clamp(_modIndex, 0, shown.Count - 1);

            // 288 px wide, leaving a 12 px gutter before the pane; the rule between them is drawn
            // at ModListW - 6.
            DrawModList(new Rect(r.x, y, 288f, r.yMax - y), shown);

            // A rule between the two panes, in neither one's own scroll rect so it stays put
            Theme.Fill(new Rect(r.x + ModListW - 6f, y, 1f, r.yMax - y),
                new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.8f));

            // The selected mod is read from the filtered list, which is why _modIndex is clamped
            // above.
            DrawSettingsPane(new Rect(r.x + ModListW, y, r.width - ModListW, r.yMax - y), shown[_modIndex]);
        }

        /// <summary>
        /// Returns the mods whose SearchKey contains the query. The query is trimmed and
        /// lower-cased, then matched ordinally; a query of only spaces trims to "", which every key
        /// contains, so all mods show.
        /// </summary>
        private List<ModEntry> FilterMods(List<ModEntry> all)
        {
            List<ModEntry> shown = new List<ModEntry>(all.Count);
            string q = string.IsNullOrEmpty(_modSearch) ? null : _modSearch.Trim().ToLowerInvariant();
            foreach (ModEntry m in all)
                if (q == null || m.SearchKey.IndexOf(q, StringComparison.Ordinal) >= 0)
                    shown.Add(m);
            return shown;
        }

        /// <summary>
        /// Lists the filtered mods, each row 38 px tall on a 40 px pitch, and selects one on click.
        /// </summary>
        private void DrawModList(Rect area, List<ModEntry> mods)
        {
            float scrollbarW = Theme.ScrollbarV.fixedWidth + Theme.ScrollbarV.margin.left;
            float width = area.width - scrollbarW;

            _modListScroll = GUI.BeginScrollView(area, _modListScroll,
                new Rect(0f, 0f, width, Mathf.Max(mods.Count * 40f, area.height)), GUIStyle.none, Theme.ScrollbarV);

            // Only the rows on screen are drawn.
            for (int i = 0; i < mods.Count; i++)
            {
                Rect row = new Rect(0f, i * 40f, width, 38f);
                // Off-screen rows are skipped. Example: scroll 400 in a 300 px area draws rows 9
                // to 17, since row 9 ends at 398 + 38 = 438 and row 17 starts at 680.
                if (row.yMax < _modListScroll.y || row.y > _modListScroll.y + area.height) continue;

                // Compared with the filtered index, the same index DrawMods used to pick the
                // settings pane's mod.
                bool active = i == _modIndex;
                if (active)
                {
                    Theme.Fill(row, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.7f));
                    Theme.Fill(new Rect(row.x, row.y, 2f, row.height), Theme.BrassHi);
                }
                else if (row.Contains(Event.current.mousePosition))
                    Theme.Fill(row, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.4f));

                GUI.Label(new Rect(row.x + 12f, row.y + 3f, width - 76f, 18f), mods[i].Name,
                    active ? Theme.BodyHi : Theme.Body);
                GUI.Label(new Rect(row.x + 12f, row.y + 20f, width - 76f, 16f),
                    mods[i].Version + "   " + mods[i].Settings.Count + " settings", Theme.Small);

                bool serverOwned = mods[i].ServerOwned;
                GUIStyle mark = new GUIStyle(Theme.SmallRight)
                { normal = { textColor = serverOwned ? Theme.Warn : Theme.Good } };
                GUI.Label(new Rect(row.xMax - 70f, row.y + 11f, 62f, 16f), serverOwned ? "Server" : "Local", mark);

                // An invisible button over the row. Choosing a different mod resets the pane
                // scroll and closes any open choice popup, since that popup belongs to the old
                // mod.
                if (GUI.Button(row, GUIContent.none, Theme.Blank) && !active)
                {
                    _modIndex = i;
                    _modPaneScroll = Vector2.zero;
                    _choiceFor = null;
                }
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Shows the chosen mod's settings, filtered by the settings search, grouped by section,
        /// drawing only rows near the view. Filtering happens first because the row count sets both
        /// the scroll extent and the visible window.
        /// </summary>
        private void DrawSettingsPane(Rect area, ModEntry mod)
        {
            // Filtered before anything else, because the row count is what both the scroll
            // extent and the visible window are counted against.
            List<ModSetting> shown = new List<ModSetting>(mod.Settings.Count);
            // The same trim, lower-case and ordinal substring rule as FilterMods.
            string q = string.IsNullOrEmpty(_settingSearch) ? null : _settingSearch.Trim().ToLowerInvariant();
            foreach (ModSetting s in mod.Settings)
                if (q == null || s.SearchKey.IndexOf(q, StringComparison.Ordinal) >= 0)
                    shown.Add(s);

            if (shown.Count == 0)
            {
                GUI.Label(new Rect(area.x + 8f, area.y + 6f, 360f, 20f),
                    "No setting matches that search.", Theme.Dim);
                return;
            }

            float scrollbarW = Theme.ScrollbarV.fixedWidth + Theme.ScrollbarV.margin.left;
            float width = area.width - scrollbarW - 8f;

            float height = 0f;
            string lastSection = null;
            foreach (ModSetting s in shown)
            {
                // A section header is 32 px, a row SettingRowH; the drawing loop below must add
                // the same amounts in the same places.
                if (s.Section != lastSection) { lastSection = s.Section; height += 32f; }
                height += SettingRowH;
            }

            // 8 px of spare at the bottom, and never shorter than the view.
            _modPaneScroll = GUI.BeginScrollView(area, _modPaneScroll,
                new Rect(0f, 0f, width, Mathf.Max(height + 8f, area.height)), GUIStyle.none, Theme.ScrollbarV);

            float y = 0f;
            string section = null;
            foreach (ModSetting s in shown)
            {
                if (s.Section != section)
                {
                    section = s.Section;
                    // Only the header itself is skipped when it is off-screen; its height
                    // still counts.
                    if (y + 32f >= _modPaneScroll.y && y <= _modPaneScroll.y + area.height)
                    {
                        // A setting with no section appears under "General".
                        string head = Theme.Spaced(string.IsNullOrEmpty(section) ? "General" : section);
                        GUI.Label(new Rect(8f, y + 10f, 320f, 18f), head, Theme.Heading);
                        float headW = Theme.Heading.CalcSize(new GUIContent(head)).x;
                        Theme.Hairline(new Rect(headW + 22f, y + 19f, width - headW - 30f, 1f), 0.28f);
                    }
                    // y advances past the header even when it was skipped, so the rows below keep
                    // their places.
                    y += 32f;
                }

                // Only rows that could be on screen are drawn at all: a config can hold
                // hundreds of settings, and a TextField per row is hundreds of controls.
                if (y + SettingRowH >= _modPaneScroll.y && y <= _modPaneScroll.y + area.height)
                    DrawSettingRow(new Rect(0f, y, width, SettingRowH), s, area);
                // Skipped rows still advance y, so row positions do not depend on the scroll.
                y += SettingRowH;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// One setting row. viewport is the pane's rect in window coordinates, needed to place a
        /// choice popup outside the scroll view.
        /// </summary>
        private void DrawSettingRow(Rect row, ModSetting s, Rect viewport)
        {
            if (row.Contains(Event.current.mousePosition))
                Theme.Fill(row, new Color(Theme.StoneLit.r, Theme.StoneLit.g, Theme.StoneLit.b, 0.35f));

            // The key is the row label; the section shows in the group header.
            GUI.Label(new Rect(row.x + 8f, row.y, 230f, row.height), s.Key, Theme.Body);

            float cx = row.x + 230f + 10f;

            // Text gets its own layout: a wide field plus an Edit button that opens the
            // whole value in a larger editor.
            if (s.Kind == EditorKind.Text)
            {
                // Example: a 900 px row with cx at 240 gives the field max(160, 900 - 240 - 74 -
                // 90) = 496 px.
                float editColumnW = 74f;
                float editW = Mathf.Max(160f, row.xMax - cx - editColumnW - 90f);
                DrawTextSetting(new Rect(cx, row.y + 3f, editW, row.height - 6f), s);

                float right = cx + editW + 8f;
                // Edit loads the setting's serialized text into _editText and opens the large
                // editor over the tab.
                if (GUI.Button(new Rect(right, row.y + 4f, editColumnW - 8f, RowCtrlH), "Edit", Theme.BtnSmall))
                {
                    _editFor = s;
                    _editText = ModSettings.ReadSerialized(s);
                }

                right += editColumnW;
                // Default appears only while the value differs from its default.
                if (!ModSettings.IsDefault(s) &&
                    TextButton(new Rect(right, row.y + 4f, 66f, RowCtrlH), "Default",
                        Theme.Small, TextAlign.Left))
                {
                    ModSettings.ResetToDefault(s);
                    // The buffer is dropped so the field shows the reset value rather than old
                    // typing.
                    _textBuffer.Remove(s.ControlName);
                }
                return;
            }

            Rect editor = new Rect(cx, row.y + 3f, 210f, row.height - 6f);
            // Every kind not listed, such as numbers, gets the stepper-and-field editor.
            switch (s.Kind)
            {
                case EditorKind.Toggle:
                    DrawToggleSetting(editor, s);
                    break;
                case EditorKind.Choice:
                    DrawChoiceSetting(editor, s, viewport);
                    break;
                case EditorKind.Slider:
                    DrawSliderSetting(editor, s);
                    break;
                default:
                    DrawNumberSetting(editor, s);
                    break;
            }

            // Where the Default link and the note start, after the 210 px editor.
            float sx = cx + 210f + 12f;

            // One small text field beside the dropdown for settings that pair the two:
            // shown while the choice is "Custom".
            if (s.Kind == EditorKind.Choice && s.CustomCompanion != null &&
                string.Equals(ModSettings.ReadSerialized(s), "Custom", StringComparison.OrdinalIgnoreCase))
            {
                // The companion field has its own ControlName, so its buffer and commit stay apart
                // from the choice's.
                DrawBufferedField(new Rect(sx, row.y + 3f, 190f, row.height - 6f),
                    s.CustomCompanion, ModSettings.ReadSerialized(s.CustomCompanion), Theme.FieldText);
                sx += 202f;
            }

            if (!ModSettings.IsDefault(s) &&
                TextButton(new Rect(sx, row.y + 4f, 66f, RowCtrlH), "Default", Theme.Small, TextAlign.Left))
            {
                // Resetting drops any buffer for the row, as for text settings.
                ModSettings.ResetToDefault(s);
                _textBuffer.Remove(s.ControlName);
            }

            float noteX = sx + 76f;

            // With 90 px or less left there is no note at all, not even the override warning.
            if (row.xMax - noteX <= 90f) return;

            // An override warning replaces the description and puts a warning bar at the row's
            // left edge.
            if (ModSettings.IsOverridden(s))
            {
                Theme.Fill(new Rect(row.x, row.y + 4f, 2f, row.height - 8f), Theme.Warn);
                GUIStyle warn = new GUIStyle(Theme.Small) { normal = { textColor = Theme.Warn } };
                GUI.Label(new Rect(noteX, row.y, row.xMax - noteX - 6f, row.height),
                    "Server is using " + ModSettings.ActiveText(s) + ". Yours applies when it stops overriding.", warn);
                return;
            }

            if (!string.IsNullOrEmpty(s.Description))
            {
                // Every mod writes its own line breaks into this, and a Label shows the
                // break rather than acting on it.
                GUI.Label(new Rect(noteX, row.y, row.xMax - noteX - 6f, row.height),
                    s.Description.Replace("\r", " ").Replace("\n", "  "), Theme.Small);
            }
        }

        // One source for the centring rule, rather than repeating it at every control.
        private static float RowCtrlY(Rect r) => r.y + (r.height - RowCtrlH) * 0.5f;

        /// <summary>
        /// A single button that writes the opposite of the current value. RowCtrlY centres it: a 28
        /// px editor rect places the 26 px button 1 px down.
        /// </summary>
        private static void DrawToggleSetting(Rect r, ModSetting s)
        {
            bool on = ModSettings.ReadBool(s);
            if (GUI.Button(new Rect(r.x, RowCtrlY(r), 104f, RowCtrlH), on ? "On" : "Off", on ? Theme.BtnSmallOn : Theme.BtnSmall))
                ModSettings.Write(s, !on);
        }

        /// <summary>
        /// The button that opens or closes the choice popup; the list itself is drawn later by
        /// DrawChoiceDropdown.
        /// </summary>
        private void DrawChoiceSetting(Rect r, ModSetting s, Rect viewport)
        {
            object current = ModSettings.Read(s);
            // A null value shows as an empty button.
            string shown = current == null ? string.Empty : current.ToString();

            Rect button = new Rect(r.x, RowCtrlY(r), r.width - 10f, RowCtrlH);
            // Same stand-in caret the Skills dropdown's button carries.
            if (GUI.Button(button, shown + "        ▼", Theme.BtnSmall))
            {
                // Clicking the button of the setting whose popup is open closes it.
                if (ReferenceEquals(_choiceFor, s)) { _choiceFor = null; return; }
                _choiceFor = s;
                // A new popup starts at the top of its list.
                _choiceScroll = Vector2.zero;
                // The pane scrolls, so the popup is placed in window coordinates here
                // where that is known.
                _choiceBtnRect = new Rect(viewport.x + button.x - _modPaneScroll.x,
                                          viewport.y + button.y - _modPaneScroll.y,
                                          button.width, button.height);
            }
        }

        /// <summary>
        /// A slider with a typed field beside it. The slider writes on each real move; the field
        /// writes through the buffer on Enter or focus loss.
        /// </summary>
        private void DrawSliderSetting(Rect r, ModSetting s)
        {
            double value = ModSettings.ReadNumber(s);
            // Leaves 74 px for the field plus a 10 px gap, and the slider is never narrower than
            // 60.
            float sliderW = Mathf.Max(60f, r.width - 74f - 10f);

            // The slider works in float, so double values and ranges are narrowed to float here.
            float next = GUI.HorizontalSlider(new Rect(r.x, r.y + 9f, sliderW, 16f), (float)value, (float)s.Min, (float)s.Max);
            // Integral settings snap to whole numbers: 3.6 becomes 4.
            if (s.IsIntegral) next = Mathf.Round(next);
            // Written only on a real move, compared with the value as the slider got it, so a
            // float round-trip of an unchanged value does not rewrite the setting every frame.
            if (Math.Abs(next - (float)value) > 0.0001)
            {
                ModSettings.Write(s, next);
                _textBuffer.Remove(s.ControlName);   // a stale buffer would outlive the drag
                value = next;
            }

            // Integers print with no decimal point; others with up to three decimals, so 2.5 shows
            // as "2.5" and 0.33333 as "0.333".
            string text = s.IsIntegral ? ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture)
                                       : value.ToString("0.###", CultureInfo.InvariantCulture);
            DrawBufferedField(new Rect(r.xMax - 74f, r.y + 3f, 74f, r.height - 6f), s, text, Theme.FieldText);
        }

        /// <summary>
        /// Minus and plus buttons around a buffered field. The buttons write at once and drop the
        /// buffer; the field writes on commit.
        /// </summary>
        private void DrawNumberSetting(Rect r, ModSetting s)
        {
            double value = ModSettings.ReadNumber(s);
            // Integral settings step by 1, others by 0.1.
            double step = s.IsIntegral ? 1 : 0.1;

            if (TextButton(new Rect(r.x, r.y + 3f, 22f, 24f), "-", Theme.Link, TextAlign.Center))
            {
                // The write is value - step; any range the setting enforces is applied inside
                // ModSettings.Write.
                ModSettings.Write(s, value - step);
                _textBuffer.Remove(s.ControlName);
            }

            // Up to five decimals here, so 0.123456 shows as "0.12346".
            DrawBufferedField(new Rect(r.x + 26f, r.y + 3f, CellMin, 24f),
                s, s.IsIntegral ? ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture)
                                : value.ToString("0.#####", CultureInfo.InvariantCulture));

            if (TextButton(new Rect(r.x + 126f, r.y + 3f, 22f, 24f), "+", Theme.Link, TextAlign.Center))
            {
                ModSettings.Write(s, value + step);
                _textBuffer.Remove(s.ControlName);
            }
        }

        /// <summary>
        /// One buffered field holding the setting's serialized text.
        /// </summary>
        private void DrawTextSetting(Rect r, ModSetting s)
        {
            DrawBufferedField(new Rect(r.x, r.y + 2f, r.width, RowCtrlH), s,
                ModSettings.ReadSerialized(s), Theme.FieldText);
        }

        // A text field whose edits are held in a buffer and written when committed.
        private void DrawBufferedField(Rect r, ModSetting s, string live, GUIStyle style = null)
        {
            // Buffers are keyed by the setting's ControlName, which is also the IMGUI control
            // name, so focus and buffer refer to the same thing.
            string name = s.ControlName;
            string buffer;
            // With no pending edit, the field shows the live value.
            if (!_textBuffer.TryGetValue(name, out buffer)) buffer = live;

            Theme.Fill(r, Theme.Carve);
            // Naming the field is what lets CommitLapsedFocus and the Enter check know it is the
            // focused one.
            GUI.SetNextControlName(name);
            string next = GUI.TextField(r, buffer, style ?? Theme.Field);
            // The first keystroke creates the buffer and records its owner; from then on the field
            // shows the buffer, not the live value.
            if (next != buffer) { _textBuffer[name] = next; _bufferOwner[name] = s; }

            // Enter commits whatever is in the buffer, and keeps focus so a value can be
            // re-typed without another click.
            if (Event.current.type == EventType.KeyDown &&
                (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) &&
                GUI.GetNameOfFocusedControl() == name)
            {
                // Writes the pending text now; the buffer is dropped, so the field shows the
                // stored value after this.
                Commit(name);
                // Used so Enter is not handled a second time by anything else this event.
                Event.current.Use();
            }
        }

        // Commits the field that just lost focus.
        private void CommitLapsedFocus()
        {
            // Runs on every event of the Mods tab; only a change of focused name counts as a field
            // losing focus.
            string focused = GUI.GetNameOfFocusedControl();
            if (focused == _lastFocused) return;

            // Commit *before* forgetting the name, or the field's value is never written.
            if (!string.IsNullOrEmpty(_lastFocused)) Commit(_lastFocused);
            // The new focus is remembered even when it is empty, so a click that leaves focus
            // nowhere still writes the old field next time.
            _lastFocused = focused;
        }

        /// <summary>
        /// Writes one control's buffered text to its setting. Both the buffer and its owner are
        /// removed first, so a value that does not parse is dropped and the field falls back to the
        /// stored value.
        /// </summary>
        private void Commit(string controlName)
        {
            // An empty name means no field is focused; there is nothing to write.
            if (string.IsNullOrEmpty(controlName)) return;
            // Keyed by control name, not by row, so two settings can never invalidate each
            // other.
            if (!_textBuffer.TryGetValue(controlName, out string value)) return;
            // No owner, no write: without it Commit would not know which setting the text belongs
            // to.
            if (!_bufferOwner.TryGetValue(controlName, out ModSetting s)) return;
            _textBuffer.Remove(controlName);
            _bufferOwner.Remove(controlName);

            // A value that does not parse changes nothing, and says so rather than
            // vanishing.
            if (!ModSettings.WriteSerialized(s, value))
                HighseatPlugin.Log.LogInfo("Ignored \"" + value + "\" for " + s.Section + "/" + s.Key +
                    ": not valid for " + s.Entry.SettingType.Name + ".");
        }

        /// <summary>
        /// The large text editor for one setting. The text lives in _editText and is written only
        /// by Save; Cancel simply closes.
        /// </summary>
        private void DrawEditOverlay(Rect inner)
        {
            ModSetting s = _editFor;
            if (s == null) return;

            // Up to 820 by 360, kept smaller than the content and centred in it.
            float w = Mathf.Min(820f, inner.width - 60f);
            float h = Mathf.Min(360f, inner.height - 80f);
            Rect modal = new Rect(inner.x + (inner.width - w) * 0.5f, inner.y + (inner.height - h) * 0.5f, w, h);

            Theme.Fill(new Rect(modal.x - 3f, modal.y - 3f, modal.width + 6f, modal.height + 6f), new Color(0f, 0f, 0f, 0.85f));
            Theme.Fill(modal, Theme.Stone);
            Theme.Outline(modal, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.8f), 1f);

            GUI.Label(new Rect(modal.x + 18f, modal.y + 16f, modal.width - 200f, 20f), Theme.Spaced(s.Key), Theme.Heading);
            GUI.Label(new Rect(modal.x + 18f, modal.y + 38f, modal.width - 200f, 18f),
                (string.IsNullOrEmpty(s.Section) ? "General" : s.Section) + "    " + s.Entry.SettingType.Name, Theme.Small);
            Theme.Hairline(new Rect(modal.x + 18f, modal.y + 62f, modal.width - 36f, 1f), 0.28f);

            // 54 px at the bottom for the footer: the note on the left, Cancel and Save on the
            // right.
            float footerY = modal.yMax - 54f;
            Rect content = new Rect(modal.x + 18f, modal.y + 74f,
                modal.width - 36f, footerY - modal.y - 86f);
            // The text area's background.
            Theme.Fill(content, Theme.Carve);

            float innerW = content.width - 18f;
            // Measured with the wrapped text at the inner width, plus 12, and never shorter than
            // the box, so long values scroll.
            float textH = Mathf.Max(content.height, Theme.FieldArea.CalcHeight(new GUIContent(_editText), innerW) + 12f);
            _editScroll = GUI.BeginScrollView(content, _editScroll, new Rect(0f, 0f, innerW, textH),
                GUIStyle.none, Theme.ScrollbarV);
            // Edits go straight into _editText with no buffer, so nothing reaches the setting
            // before Save.
            _editText = GUI.TextArea(new Rect(0f, 0f, innerW, textH), _editText, Theme.FieldArea);
            GUI.EndScrollView();

            // The override warning takes the place of the description, as in DrawSettingRow.
            if (ModSettings.IsOverridden(s))
            {
                GUIStyle warn = new GUIStyle(Theme.Small) { normal = { textColor = Theme.Warn } };
                GUI.Label(new Rect(modal.x + 18f, footerY + 6f, modal.width - 260f, 20f),
                    "Server is using " + ModSettings.ActiveText(s) + ". Yours applies when it stops overriding.", warn);
            }
            else if (!string.IsNullOrEmpty(s.Description))
            {
                GUI.Label(new Rect(modal.x + 18f, footerY + 6f, modal.width - 260f, 20f),
                    s.Description.Replace("\r", " ").Replace("\n", "  "), Theme.Small);
            }

            // Cancel drops the edited text; the next Edit reloads it from the setting.
            if (GUI.Button(new Rect(modal.xMax - 228f, footerY, 100f, Btn.H), "Cancel", Theme.Btn))
                _editFor = null;

            if (GUI.Button(new Rect(modal.xMax - 118f, footerY, 100f, Btn.H), "Save", Theme.BtnPrimary))
            {
                // On success the row's buffer is dropped so the row shows the saved text. On
                // failure the editor stays open with its text, and the refusal is logged.
                if (ModSettings.WriteSerialized(s, _editText)) { _textBuffer.Remove(s.ControlName); _editFor = null; }
                else HighseatPlugin.Log.LogInfo("Rejected value for " + s.Section + "/" + s.Key +
                    ": not valid for " + s.Entry.SettingType.Name + ".");
            }
        }

        /// <summary>
        /// The choice list, placed in window coordinates from _choiceBtnRect, opening up or down
        /// depending on room.
        /// </summary>
        private void DrawChoiceDropdown(Rect inner)
        {
            ModSetting s = _choiceFor;
            // Nothing to choose from closes the popup.
            if (s == null || s.Choices == null || s.Choices.Length == 0) { _choiceFor = null; return; }

            // Open upward when the choices will not fit below the button and there is
            // more room above.
            float fullHeight = Mathf.Min(260f, s.Choices.Length * RowCtrlH + 6f);
            // Room below and above the button within the content, each 4 px from the edge.
            float belowSpace = inner.yMax - _choiceBtnRect.yMax - 4f;
            float aboveSpace = _choiceBtnRect.y - inner.y - 4f;

            float height;
            float top;
            // Opens downward when the full list fits below, or when there is at least as much room
            // below as above. Example: a 260 px list with 200 px below and 500 above opens upward.
            if (fullHeight <= belowSpace || belowSpace >= aboveSpace)
            {
                // At least 60 px tall even in a tight spot, so the list can still be scrolled.
                height = Mathf.Min(fullHeight, Mathf.Max(60f, belowSpace));
                top = _choiceBtnRect.yMax + 2f;
            }
            else
            {
                height = Mathf.Min(fullHeight, Mathf.Max(60f, aboveSpace));
                // Opening upward, the popup ends 2 px above the button.
                top = _choiceBtnRect.y - height - 2f;
            }

            Rect popup = new Rect(_choiceBtnRect.x, top, _choiceBtnRect.width, height);

            Theme.Fill(new Rect(popup.x - 2f, popup.y - 2f, popup.width + 4f, popup.height + 4f), new Color(0f, 0f, 0f, 0.85f));
            Theme.Fill(popup, Theme.StoneHi);
            Theme.Outline(popup, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.75f), 1f);

            // The value is compared as text with each choice to mark the current one.
            object current = ModSettings.Read(s);
            string shown = current == null ? string.Empty : current.ToString();

            Rect listArea = new Rect(popup.x + 2f, popup.y + 3f, popup.width - 4f, popup.height - 6f);
            _choiceScroll = GUI.BeginScrollView(listArea, _choiceScroll,
                new Rect(0f, 0f, popup.width - 22f, s.Choices.Length * RowCtrlH), GUIStyle.none, Theme.ScrollbarV);

            for (int i = 0; i < s.Choices.Length; i++)
            {
                Rect row = new Rect(0f, i * RowCtrlH, popup.width - 22f, RowCtrlH);
                // An exact, case-sensitive comparison.
                bool here = s.Choices[i] == shown;
                if (GUI.Button(row, s.Choices[i], here ? Theme.LinkOn : Theme.Row))
                {
                    // The choice is written as its text, and the popup closes in the same click.
                    ModSettings.Write(s, s.Choices[i]);
                    _choiceFor = null;
                }
            }

            // As with the skills dropdown, the outside-click test below comes after the rows, so a
            // row's used click does not also close through it.
            GUI.EndScrollView();

            if (Event.current.type == EventType.MouseDown &&
                !popup.Contains(Event.current.mousePosition) &&
                !_choiceBtnRect.Contains(Event.current.mousePosition))
                _choiceFor = null;
        }

        // --- Footer: quantity and level, the two knobs a spawn uses. ---

        private void DrawFooter(Rect r)
        {
            // The stone groove above it, matching the one under the tab strip.
            Theme.Groove(new Rect(r.x, r.y, r.width, 2f));

            // Draws quantity, level and the status line; these settings feed every spawn.
            float y = r.y + 12f;
            GUI.Label(new Rect(r.x, y, 60f, 24f), Theme.Spaced("Qty"), Theme.Heading);
            float x = r.x + 56f;
            // One link per quantity; the chosen one is underlined.
            for (int i = 0; i < Quantities.Length; i++)
            {
                int q = Quantities[i];
                bool here = _amount == q;
                Rect cell = new Rect(x, y - 2f, IconSize, RowCtrlH);
                if (here)
                    Theme.Fill(new Rect(cell.x + 4f, cell.yMax - 2f, cell.width - 8f, 1f), Theme.BrassHi);
                // Clicking sets the amount; it has no other effect.
                if (GUI.Button(cell, "x" + q, here ? Theme.LinkOn : Theme.Link))
                    _amount = q;
                x += 46f;
            }

            // Level runs from 1 to 10.
            Stepper(new Rect(x + 18f, y - 1f, 160f, RowCtrlH), "Level", ref _level, 1, 10);

            // What just ran is the status, because there is no other acknowledgment of a
            // console command. The log line is kept whole in the scrollback.
            string logged = ConsoleMirror.Last;
            // A hovered control's tooltip wins over the last log line. It can only be set here
            // because the body, and its grid tiles, were drawn before the footer.
            string onCursor = GUI.tooltip;
            string status = !string.IsNullOrEmpty(onCursor) ? onCursor : logged;
            if (!string.IsNullOrEmpty(status))
            {
                // Cut to 90 characters plus "..."; the scrollback keeps the whole line.
                if (status.Length > 90) status = status.Substring(0, 90) + "...";
                GUI.Label(new Rect(r.x + r.width * 0.42f, y, r.width * 0.58f - 120f, 24f), status, Theme.SmallRight);
            }
            // Shows the hotkey's main key, without modifiers, beside Esc.
            GUI.Label(new Rect(r.xMax - 110f, y, 110f, 24f), HighseatPlugin.PanelHotkey.Value.MainKey + " / Esc", Theme.SmallRight);
        }

        // --- Small control builders, so every tab reads in the same voice. ---

        private float SectionHead(Rect r, float y, string label)
        {
            // A spaced heading with a rule filling the rest of the width; it returns y moved down
            // by RowCtrlH for the content under it.
            string spaced = Theme.Spaced(label);
            float width = Theme.Heading.CalcSize(new GUIContent(spaced)).x;
            GUI.Label(new Rect(r.x, y, width + 10f, 18f), spaced, Theme.Heading);
            Theme.Hairline(new Rect(r.x + width + 18f, y + 9f, r.width - width - 18f, 1f), 0.28f);
            return y + RowCtrlH;
        }

        /// <summary>
        /// Label-only button drawn in a copy of the given style, aligned as asked and
        /// with no fixed height, so the label is the whole affordance.
        /// </summary>
        private bool TextButton(Rect r, string label, GUIStyle style, TextAlign align)
        {
            // A fresh copy per call, so changing alignment and height never touches the shared
            // style.
            GUIStyle copy = new GUIStyle(style) { alignment = align == TextAlign.Left
                ? TextAnchor.MiddleLeft : align == TextAlign.Right ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter };
            // fixedHeight 0 lets the given rect set the height instead of the style.
            copy.fixedHeight = 0f;
            return GUI.Button(r, label, copy);
        }

        // The primary action button, always one button height tall.
        private bool KeyButton(Rect r, string label)
        {
            // The height is forced to Btn.H whatever r says: the 30 px rects on the World tab come
            // out 34 tall.
            return GUI.Button(new Rect(r.x, r.y, r.width, Btn.H), label, Theme.BtnPrimary);
        }

        // A plate that reads as on while its state is active.
        private bool PlateButton(Rect r, string label, bool active)
        {
            // The same forced height as KeyButton; only the style depends on 'active'.
            return GUI.Button(new Rect(r.x, r.y, r.width, Btn.H), label, active ? Theme.BtnOn : Theme.Btn);
        }

        /// <summary>
        /// The label's width plus 26, but never under min: a 60 px label with min 118 gives 118, a
        /// 120 px one gives 146.
        /// </summary>
        private static float FitWidth(string label, float min)
        {
            return Mathf.Max(min, Theme.Btn.CalcSize(new GUIContent(label)).x + 26f);
        }

        // Anything that would run past the right edge wraps to the next row instead, so
        // nothing ever draws outside the content area.
        private static Rect NextSlot(Rect r, ref float x, ref float y, float w)
        {
            // Wraps only when the slot would cross the right edge and is not already the first in
            // its row, so an over-wide first slot still draws rather than wrapping forever. A wrap
            // moves down 42 px, 8 more than a button.
            if (x > r.x && x + w > r.xMax) { x = r.x; y += 42f; }
            Rect slot = new Rect(x, y, w, Btn.H);
            // 10 px between slots.
            x += w + 10f;
            return slot;
        }

        /// <summary>
        /// A wrapping plate button whose click sends a command; the label's state comes from the
        /// caller.
        /// </summary>
        private void Toggle(Rect r, ref float x, ref float y, string label, bool active, string command)
        {
            if (PlateButton(NextSlot(r, ref x, ref y, FitWidth(label, 118f)), label, active))
                Run(command);
        }

        // A toggle whose click the caller handles, for this panel's own flags.
        private bool LocalToggle(Rect r, ref float x, ref float y, string label, bool active)
        {
            return PlateButton(NextSlot(r, ref x, ref y, FitWidth(label, 118f)), label, active);
        }

        /// <summary>
        /// One fixed action in a straight row; it sends its command and returns the x for the next
        /// one.
        /// </summary>
        private float Verb(float x, float y, string label, string command)
        {
            float w = FitWidth(label, 112f);
            if (PlateButton(new Rect(x, y, w, Btn.H), label, false))
                Run(command);
            return x + w + 10f;
        }

        // A labelled counter with minus and plus buttons and a typed value, clamped to
        // its range.
        private void Stepper(Rect r, string label, ref int value, int min, int max)
        {
            // Minus, a typed field and plus, with the value kept between min and max.
            GUI.Label(new Rect(r.x, r.y, 58f, r.height), label, Theme.Small);
            float cx = r.x + 60f;
            if (TextButton(new Rect(cx, r.y, 22f, r.height), "-", Theme.Link, TextAlign.Center))
                value = Mathf.Max(min, value - 1);

            Rect field = new Rect(cx + 24f, r.y, 48f, r.height);
            Theme.Fill(field, Theme.Carve);
            // The field is parsed on every event: a valid number is clamped ("150" with max 100
            // becomes 100), and text that does not parse is ignored, so the field shows the old
            // value again next draw.
            if (int.TryParse(GUI.TextField(field, value.ToString(CultureInfo.InvariantCulture), Theme.Field),
                             NumberStyles.Integer, CultureInfo.InvariantCulture, out int entered))
                value = Mathf.Clamp(entered, min, max);

            // Plus stops at max; minus above stops at min.
            if (TextButton(new Rect(cx + 76f, r.y, 22f, r.height), "+", Theme.Link, TextAlign.Center))
                value = Mathf.Min(max, value + 1);
        }

        /// <summary>
        /// True only when the local player's bypasscheatchecks key reads exactly "1"; no player, no
        /// key, or an exception all read as false.
        /// </summary>
        private static bool AchievementsRestored()
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null) return false;
                return me.TryGetUniqueKeyValue("bypasscheatchecks", out string value) && value == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A small spaced caption with a coloured value below it, for the status box.
        /// </summary>
        private void Stat(Rect r, string label, string value, Color colour)
        {
            GUI.Label(new Rect(r.x, r.y, r.width, 14f), Theme.Spaced(label), Theme.Small);
            // A copy of BodyHi, so the colour does not change the shared style.
            GUIStyle style = new GUIStyle(Theme.BodyHi) { normal = { textColor = colour } };
            GUI.Label(new Rect(r.x, r.y + 16f, r.width, 21f), value, style);
        }

        /// <summary>
        /// Static, cached, and emptied on each open through _cheatFlagChecked.
        /// </summary>
        private static string _cheatFlagOwner;
        private static bool _cheatFlagChecked;

        /// <summary>
        /// The id of another mod that patches Valheim's own cheat check, if any.
        ///
        /// Read from Harmony's registry rather than from a flag: a mod that turns
        /// Valheim's cheat requirement off does it by patching this method, and the
        /// registry is the way to see that.
        ///
        /// Cached once per open rather than per frame.
        /// </summary>
        private static string CheatFlagOwner()
        {
            // Worked out once per opening; SetOpen clears _cheatFlagChecked to force a fresh
            // check.
            if (_cheatFlagChecked) return _cheatFlagOwner;
            _cheatFlagChecked = true;
            _cheatFlagOwner = null;          // a mod removed since the last open no longer counts
            try
            {
                // Looked up by name; if the method is absent, no owner is reported.
                MethodInfo method = AccessTools.Method(typeof(Achievements), "IsCheatedAtAll");
                if (method == null) return null;

                Patches info = Harmony.GetPatchInfo(method);
                if (info == null || info.Owners == null) return null;

                // The first owner that is not this plugin is reported; any others are not looked
                // at.
                foreach (string owner in info.Owners)
                {
                    if (string.IsNullOrEmpty(owner)) continue;
                    if (owner == HighseatPlugin.PluginGuid) continue;   // us, not another mod
                    _cheatFlagOwner = owner;
                    break;
                }
            }
            catch (Exception ex)
            {
                // Logged at debug level, and the owner stays null, so the Server tab shows the
                // normal controls.
                HighseatPlugin.Log.LogDebug("Could not read patches on IsCheatedAtAll: " + ex.Message);
            }
            return _cheatFlagOwner;
        }

        /// <summary>
        /// True when the game counts this character as cheated, which is the "Confirmed" the panel
        /// shows.
        /// </summary>
        private static bool CheatsConfirmed()
        {
            // An exception counts as confirmed, so the panel does not offer the Confirm button.
            try { return Achievements.IsCheatedAtAll(); }
            catch { return true; } // when unknown, do not invite a confirmation the game refuses
        }

        /// <summary>
        /// Built once; Enum.GetNames never changes at run time, so _skillIndex keeps pointing at
        /// the same skill.
        /// </summary>
        private void EnsureSkillNames()
        {
            if (_skillNames == null) _skillNames = Enum.GetNames(typeof(Skills.SkillType));
        }

        // ---------------------------------------------------------------------------
        // Command plumbing
        // ---------------------------------------------------------------------------

        private void Run(string command, bool silent = false)
        {
            // Every panel action ends here, as a command line handed to the game's own console.
            Terminal terminal = Console.instance;
            // With no console, nothing runs; a non-silent command still leaves an echo and a note
            // in the log pane.
            if (terminal == null)
            {
                // With no console yet the command is still echoed, unless silent, with a note
                // that it did not run.
                if (silent) return;
                ConsoleMirror.Add("> " + command);
                ConsoleMirror.Add("  no console instance yet");
                return;
            }

            // Echo ourselves rather than trusting the console's own output; a silent command is
            // neither echoed nor logged.
            if (!silent)
            {
                // The echo uses the "> " prefix that DrawLog colours as typed input.
                ConsoleMirror.Add("> " + command);
                HighseatPlugin.Log.LogInfo("Highseat ran: " + command);
            }
            // Run only passes the command on; anything the command prints or refuses shows up in
            // ConsoleMirror, not as a return value here.
            terminal.TryRunCommand(command, false, false);
        }

        /// <summary>
        /// Parses a whole number in the invariant culture, or returns fallback: "42" gives 42,
        /// "4.2", "" and "abc" give fallback.
        /// </summary>
        private static int SafeInt(string text, int fallback)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value : fallback;
        }
    }
}
