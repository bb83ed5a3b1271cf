/*
 * Adds a host-only admin panel to the pause menu. Init clones one of the menu's own buttons as a
 * template and inserts an ADMIN entry below the main menu block. Open hides the menu's selectable
 * items and lays a dark panel over the left edge of the screen. Draw throws away and rebuilds the
 * panel's content for the current Page, while Update redraws only when the player signature
 * changes, checked at most every 0.4 seconds. Button actions go to Session, LevelBoxes, the plugin
 * config or direct health calls. Close restores the hidden items and drops the panel's selectables
 * from the menu page's tracked list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dorvoto.MultiplayerPlus {
    public sealed class AdminScreen : MonoBehaviour {
        /// <summary>
        /// Gift, Detail and Confirm need target and targetId set first. Confirm reuses the Detail
        /// player and reads the pending action.
        /// </summary>
        enum Page { Home, Cosmetics, Spawn, Gift, Status, Players, Detail, Bans, Confirm }
        /// <summary>
        /// These are private game fields read by reflection. Their GetValue results are cast to
        /// bool or int at each use.
        /// </summary>
        static readonly FieldInfo Disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        static readonly FieldInfo HP = AccessTools.Field(typeof(PlayerHealth), "health");
        static readonly FieldInfo MaxHP = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        static readonly FieldInfo PageActive = AccessTools.Field(typeof(MenuPage), "pageActive");
        /// <summary>
        /// Panel and row widths are in a 720-unit-high reference space. Rows start at x 20, so a
        /// 400 row leaves 20 units of margin on each side of the 440 panel.
        /// </summary>
        const float PanelWidth = 440;
        const float RowWidth = 400;
        Page page;
        /// <summary>
        /// action holds "KICK" or "BAN" for the Confirm page. targetId pins the target actor number
        /// to one UserId, so a reused actor number is not mistaken for the same player.
        /// </summary>
        string action, targetId;
        int target;
        GameObject entry, overlay, content;
        /// <summary>
        /// Menu objects that Open deactivated and Close must reactivate.
        /// </summary>
        readonly List<GameObject> hidden = new List<GameObject>();
        TMP_FontAsset font;
        /// <summary>
        /// y is the layout cursor, measured downward from the content's top edge. lastSignature is
        /// the player state at the last Draw. banPage is the zero-based page of the ban list.
        /// </summary>
        float y, nextRefresh; string lastSignature; int banPage;
        /// <summary>
        /// lastButton is the name of the row that had focus, carried across rebuilds. stage is an
        /// inactive parent, so fresh clones stay inactive while they are configured.
        /// </summary>
        MenuPage esc; TextMeshProUGUI statusLabel; string lastButton; GameObject stage; MenuButton template;

        /// <summary>
        /// Picks the template in this order: the first button whose inspector listeners call
        /// ButtonEventSettings, then one with Settings in its name, then the customize button. Init
        /// stops early if the label or the main menu rect is missing, and then no entry is created.
        /// </summary>
        public void Init(MenuPageEsc menu) {
            esc = menu.GetComponent<MenuPage>();
            var label = menu.customizeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (!label) return;
            font = label.font;
            var buttons = menu.GetComponentsInChildren<MenuButton>(true);
            template = buttons.FirstOrDefault(b => Calls(b, "ButtonEventSettings")) ?? buttons.FirstOrDefault(b => b.name.IndexOf("Settings", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? menu.customizeButton;
            var rect = (RectTransform)AccessTools.Field(typeof(MenuPageEsc), "mainMenuRectTransform").GetValue(menu);
            if (!rect) return;
            stage = new GameObject("Admin button staging", typeof(RectTransform));
            stage.SetActive(false);
            stage.transform.SetParent(esc.transform, false);
            // The ADMIN button keeps the main menu rect's anchors and pivot, sits 32 units lower,
            // and becomes the next sibling.
            entry = NativeButton(rect.parent, "ADMIN", Open, true, clone => {
                var r = (RectTransform)clone.transform;
                r.anchorMin = rect.anchorMin; r.anchorMax = rect.anchorMax; r.pivot = rect.pivot;
                r.anchoredPosition3D = rect.anchoredPosition3D + Vector3.down * 32; r.SetSiblingIndex(rect.GetSiblingIndex() + 1);
            });
        }
        /// <summary>
        /// Only persistent (inspector-assigned) listeners are checked. Listeners added at runtime
        /// are invisible here.
        /// </summary>
        static bool Calls(MenuButton item, string method) {
            var button = item.GetComponent<Button>();
            if (!button) return false;
            for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++) if (button.onClick.GetPersistentMethodName(i) == method) return true;
            return false;
        }
        /// <summary>
        /// Each step runs while the clone is inactive, and place runs before the single
        /// SetActive(true). Component enable logic therefore sees the final title, layout and
        /// disabled state.
        /// </summary>
        GameObject NativeButton(Transform parent, string title, Action click, bool enabled, Action<GameObject> place) {
            var clone = UnityEngine.Object.Instantiate(template.gameObject, stage.transform, false);
            clone.SetActive(false);
            clone.name = title;
            clone.transform.SetParent(parent, false);
            var item = clone.GetComponent<MenuButton>();
            item.buttonTextString = title; item.holdLogic = false; item.hasHold = false; item.doButtonEffect = false;
            var popup = clone.GetComponent<MenuButtonPopUp>();
            if (popup) AccessTools.Field(typeof(MenuButtonPopUp), "disabled").SetValue(popup, true);
            // Localization components are turned off so they cannot replace the fixed English
            // title.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour && behaviour.GetType().Name.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0) behaviour.enabled = false;
            var text = clone.GetComponentInChildren<TextMeshProUGUI>(true);
            text.text = title; text.richText = false;
            var button = clone.GetComponent<Button>();
            // A fresh event drops every listener the template carried, so the clone cannot trigger
            // the template's original action.
            button.onClick = new Button.ButtonClickedEvent();
            int clickedFrame = -1;
            // Clicks are ignored when hosting has ended, when the button is disabled or hidden, or
            // when a click already fired this frame.
            button.onClick.AddListener(() => { if (!Session.Host || !enabled || !clone.activeInHierarchy || clickedFrame == Time.frameCount) return; clickedFrame = Time.frameCount; click(); });
            AccessTools.Field(typeof(MenuButton), "disabled").SetValue(item, !enabled);
            button.interactable = enabled;
            // Menu navigation needs a MenuSelectableElement. If the template lacks one, a
            // stretched child is added to carry it.
            if (!item.rectTransformSelection || !item.rectTransformSelection.GetComponent<MenuSelectableElement>()) {
                var selection = new GameObject("Selection", typeof(RectTransform)).transform as RectTransform;
                selection.SetParent(clone.transform, false);
                Stretch(selection);
                selection.gameObject.AddComponent<MenuSelectableElement>();
                item.rectTransformSelection = selection;
            }
            place(clone);
            clone.SetActive(true);
            return clone;
        }
        /// <summary>
        /// Removes destroyed entries and any entries under subtree from the menu page's private
        /// selectable list. Without this, the page would keep references to objects that are about
        /// to be destroyed.
        /// </summary>
        void Forget(GameObject subtree) {
            var tracked = (List<MenuSelectableElement>)AccessTools.Field(typeof(MenuPage), "selectableElements").GetValue(esc);
            tracked.RemoveAll(e => !e || e.transform.IsChildOf(subtree.transform));
        }
        /// <summary>
        /// Anchors and pivot are set to the same point, so pos is a plain offset of the pivot from
        /// that point.
        /// </summary>
        static RectTransform Rect(GameObject obj, Transform parent, Vector2 anchor, Vector2 pos, float w, float h) {
            var r = obj.GetComponent<RectTransform>(); r.SetParent(parent, false); r.anchorMin = r.anchorMax = r.pivot = anchor; r.anchoredPosition = pos; r.sizeDelta = new Vector2(w, h); return r;
        }
        /// <summary>
        /// Rich text is off by default. Callers that show color tags turn it back on.
        /// </summary>
        TextMeshProUGUI TextAt(Transform parent, string s, Vector2 anchor, Vector2 pos, float w, float h, int size) {
            var go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)); Rect(go, parent, anchor, pos, w, h);
            var t = go.GetComponent<TextMeshProUGUI>(); t.font = font; t.fontSize = size; t.text = s; t.richText = false; t.raycastTarget = false; t.alignment = TextAlignmentOptions.Center; t.overflowMode = TextOverflowModes.Ellipsis; return t;
        }
        static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }
        /// <summary>
        /// Rows are anchored at the top-left with a bottom-left pivot, so the top edge sits at -y.
        /// For example, y 92 with height 48 spans -92 to -140.
        /// </summary>
        GameObject ButtonAt(string title, float height, Action callback, bool enabled, string id) {
            return NativeButton(content.transform, title, callback, enabled, g => {
                if (id != null) g.name = id;
                var item = g.GetComponent<MenuButton>(); item.resizeButton = false; item.customHoverArea = true;
                var r = (RectTransform)g.transform; r.localScale = Vector3.one; r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = Vector2.zero; r.anchoredPosition = new Vector2(20, -y - height); r.sizeDelta = new Vector2(RowWidth, height);
                if (item.rectTransformSelection && item.rectTransformSelection != r) Stretch(item.rectTransformSelection);
                var label = g.GetComponentInChildren<TextMeshProUGUI>(true); Stretch(label.rectTransform); label.margin = new Vector4(8, 0, 8, 0);
                label.alignment = TextAlignmentOptions.MidlineLeft; label.enableAutoSizing = true; label.fontSizeMin = 22; label.fontSizeMax = 33; label.fontSize = 33; label.overflowMode = TextOverflowModes.Ellipsis;
            });
        }

        /// <summary>
        /// Does nothing if the panel is already open or this client is not the host.
        /// </summary>
        void Open() {
            if (overlay || !Session.Host) return;
            var canvas = esc.GetComponentInParent<Canvas>().rootCanvas;
            var root = (RectTransform)canvas.transform;
            // Only objects active at this moment are collected, and the menu page itself is
            // skipped. Close then re-enables just what it hid.
            foreach (var selectable in esc.GetComponentsInChildren<MenuSelectableElement>(false)) {
                var item = selectable.GetComponentInParent<MenuButton>();
                var host = item ? item.gameObject : selectable.gameObject;
                if (host != esc.gameObject && host.activeSelf && !hidden.Contains(host)) hidden.Add(host);
            }
            foreach (var item in hidden) item.SetActive(false);

            overlay = new GameObject("Administration", typeof(RectTransform), typeof(Image));
            var panel = overlay.GetComponent<RectTransform>();
            panel.SetParent(esc.transform, false);
            // The panel is laid out in a 720-high space. For example, a 1920x1080 root gives scale
            // 1.5 and width min(1280, 440) = 440. The panel's center sits at xMin + 330, so its
            // left edge is flush with the screen, and it is vertically centered.
            var scale = root.rect.height / 720f;
            // The ratio of lossy scales cancels any scaling on the menu page, so the panel ends up
            // at root scale times scale.
            panel.localScale = Vector3.one * (root.lossyScale.y / esc.transform.lossyScale.y) * scale;
            var width = Mathf.Min(root.rect.width / scale, PanelWidth);
            panel.sizeDelta = new Vector2(width, 720);
            panel.position = root.TransformPoint(new Vector2(root.rect.xMin + width * scale * 0.5f, root.rect.center.y));
            // Being the last sibling draws the panel above the rest of the menu page.
            panel.SetAsLastSibling();
            overlay.GetComponent<Image>().color = new Color(0, 0, 0, .92f);
            Go(Page.Home);
        }
        void OnDisable() { Close(); }
        /// <summary>
        /// Besides closing the panel, destroying the component also removes the ADMIN entry from
        /// the pause menu.
        /// </summary>
        void OnDestroy() { Close(); if (entry) Destroy(entry); }
        /// <summary>
        /// The overlay is deactivated before Destroy because Destroy only takes effect at the end
        /// of the frame. Hidden items that were destroyed in the meantime are skipped.
        /// </summary>
        void Close() {
            if (overlay) {
                if (esc) Forget(overlay);
                overlay.SetActive(false);
                Destroy(overlay);
                overlay = null;
            }
            foreach (var item in hidden) if (item) item.SetActive(true);
            hidden.Clear();
        }
        /// <summary>
        /// The panel closes when hosting ends, the menu page is gone, or the page is no longer
        /// active. The status text updates every frame. Unscaled time keeps the 0.4-second poll
        /// running while the game is paused.
        /// </summary>
        void Update() {
            if (!overlay) return;
            if (!Session.Host || !esc || !(bool)PageActive.GetValue(esc)) { Close(); return; }
            if (statusLabel) statusLabel.text = Session.Current.Status;
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .4f;
            var signature = Signature();
            if (signature != lastSignature) Draw();
        }
        static PlayerAvatar Avatar(Player p) { return p == null ? null : SemiFunc.PlayerAvatarGetFromPhotonPlayer(p); }
        static bool Dead(PlayerAvatar a) { return (bool)Disabled.GetValue(a); }
        /// <summary>
        /// Thresholds: 50 and up is green, 30 to 49 is orange, and below 30 is red. For example, hp
        /// 30 is orange.
        /// </summary>
        static string HealthColor(int hp) { return hp >= 50 ? "#8DED91" : hp >= 30 ? "#FFA329" : "#FF625B"; }
        /// <summary>
        /// Reports Joining until the avatar exists and, for remote players, until its view is owned
        /// by that player. The output holds color tags, so the labels showing it enable rich text.
        /// </summary>
        static string State(Player p) {
            var a = p.IsLocal ? PlayerAvatar.instance : Avatar(p);
            if (!a || (!p.IsLocal && (!a.photonView || a.photonView.Owner != p))) return "Joining";
            string life = Dead(a) ? "<color=#FF625B>Dead</color>" : "<color=#8DED91>Alive</color>";
            if (!a.playerHealth) return life + "     HP —";
            int hp = (int)HP.GetValue(a.playerHealth);
            return life + "     <color=" + HealthColor(hp) + ">HP " + hp + "</color>";
        }
        /// <summary>
        /// Joins every player's actor number, name, life and HP text, compatibility, gift support
        /// and mute state. Any change to one of these triggers a redraw.
        /// </summary>
        string Signature() { return string.Join("|", PhotonNetwork.PlayerList.Select(p => p.ActorNumber + ":" + p.NickName + ":" + State(p) + ":" + Session.Compatible(p) + ":" + Session.SupportsSingle(p) + ":" + Session.Current.Muted(p)).ToArray()); }
        /// <summary>
        /// Returns null if the target has left, or if its actor number now belongs to a different
        /// UserId.
        /// </summary>
        Player Selected() {
            var p = PhotonNetwork.CurrentRoom == null ? null : PhotonNetwork.CurrentRoom.GetPlayer(target);
            return p != null && p.UserId == targetId ? p : null;
        }
        /// <summary>
        /// Clearing lastButton and the selection lets the first enabled row on the new page take
        /// focus.
        /// </summary>
        void Go(Page p) { page = p; lastButton = null; if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null); Draw(); }
        GameObject Row(string s, Action callback, bool enabled = true, string id = null) {
            // List pages use 38-unit rows and other pages use 48. Every row adds 6 units of
            // spacing.
            float height = page == Page.Players || page == Page.Cosmetics || page == Page.Status ? 38 : 48;
            var button = ButtonAt(s, height, callback, enabled, id);
            // Reselects the row whose name (its id, or else its title) matches the remembered
            // name. If nothing is selected yet, the first enabled row takes the selection.
            if (enabled && EventSystem.current && (lastButton == (id ?? s) || !EventSystem.current.currentSelectedGameObject)) EventSystem.current.SetSelectedGameObject(button);
            y += height + 6;
            return button;
        }
        /// <summary>
        /// The title sits at x 20 (214 wide), ON at 234, the separator at 312 and OFF at 330. Each
        /// choice is 76 wide, so OFF ends at 406.
        /// </summary>
        void BoxChoices() {
            var title = TextAt(content.transform, "SPAWN ALL BOXES", new Vector2(0, 1), new Vector2(20, -y), 214, 38, 26);
            title.alignment = TextAlignmentOptions.Left;
            BoxChoice(true, 234); TextAt(content.transform, "|", new Vector2(0, 1), new Vector2(312, -y), 16, 38, 26); BoxChoice(false, 330);
            y += 44;
        }
        void BoxChoice(bool value, float x) {
            var label = value ? "ON" : "OFF";
            // Stores the choice and redraws so the orange highlight moves to the chosen side.
            var item = ButtonAt(label, 38, () => { Plugin.AllBoxes.Value = value; Session.Current.Status = "Applies to the next level."; Draw(); }, true, null);
            var r = (RectTransform)item.transform;
            r.anchoredPosition = new Vector2(x, r.anchoredPosition.y); r.sizeDelta = new Vector2(76, 38);
            var text = item.GetComponentInChildren<TextMeshProUGUI>(true);
            text.alignment = TextAlignmentOptions.Center; text.richText = true;
            text.text = value == Plugin.AllBoxes.Value ? "<color=#FFA329>" + label + "</color>" : label;
        }
        /// <summary>
        /// The focused row's name is saved before the old content is destroyed, and Row reselects
        /// it afterward. Setting lastSignature here stops Update from redrawing again right away.
        /// </summary>
        void Draw() {
            if (!Session.Host || !overlay) return;
            if (content) {
                var current = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
                if (current && current.transform.IsChildOf(content.transform)) lastButton = current.name;
                Forget(content);
                content.SetActive(false);
                UnityEngine.Object.Destroy(content);
            }
            content = new GameObject("Administration", typeof(RectTransform));
            var root = content.GetComponent<RectTransform>();
            root.SetParent(overlay.transform, false);
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
            y = 92;
            lastSignature = Signature();
            var selected = Selected();
            // Pages without their own title fall back to the enum name, such as ADMIN - SPAWN or
            // ADMIN - BANS. The same fallback gives ADMIN - DETAIL when no player is selected.
            string title = page == Page.Home ? "R.E.P.O. ADMIN MENU"
                : page == Page.Detail && selected != null ? "ADMIN - " + selected.NickName
                : page == Page.Cosmetics ? "GIVE COSMETICS"
                : page == Page.Gift ? "GIVE COSMETIC TOKENS"
                : page == Page.Status ? "PLAYERS STATUS"
                : "ADMIN - " + page.ToString().ToUpperInvariant();
            var header = TextAt(content.transform, title, new Vector2(.5f, 1), new Vector2(0, -22), RowWidth, 50, 38);
            header.color = new Color(1f, .65f, .06f);
            header.alignment = TextAlignmentOptions.Left;
            // Anchored to the bottom center, 16 units up.
            statusLabel = TextAt(content.transform, Session.Current.Status, new Vector2(.5f, 0), new Vector2(0, 16), RowWidth, 40, 21);

            if (page == Page.Home) {
                Row("GIVE COSMETICS", () => Go(Page.Cosmetics));
                Row("SPAWN", () => Go(Page.Spawn));
                Row("PLAYERS STATUS", () => Go(Page.Status));
                Row("PLAYERS", () => Go(Page.Players));
                Row("BAN LIST", () => Go(Page.Bans));
                Row("BACK TO PAUSE MENU", Close);
                return;
            }
            if (page == Page.Cosmetics || page == Page.Status || page == Page.Players) {
                if (page == Page.Cosmetics) {
                    BoxChoices();
                    // Group gifts need every player compatible and both instances present.
                    // Otherwise the status is overwritten on each draw.
                    bool ready = PhotonNetwork.PlayerList.All(Session.Compatible) && MetaManager.instance && CosmeticTokenUI.instance;
                    Row("GIVE ALL: 1 OF EACH TOKEN", Session.Current.GiveEveryone, ready);
                    if (!ready) statusLabel.text = Session.Current.Status = "Group gifts require compatible players and a ready inventory.";
                }
                if (page == Page.Players) {
                    Row("REVIVE ALL", () => All(true)); Row("HEAL ALL", () => All(false));
                }
                foreach (var p in PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber)) {
                    string account = string.IsNullOrEmpty(p.NickName) ? "Player " + p.ActorNumber : p.NickName;
                    if (page == Page.Cosmetics && !Session.SupportsSingle(p)) account += "   [GIFTS UNAVAILABLE]";
                    // The id "Player N" keeps focus on the same actor even when the row title
                    // gains the gift suffix.
                    var item = Row(account, () => { target = p.ActorNumber; targetId = p.UserId; Go(page == Page.Cosmetics ? Page.Gift : Page.Detail); }, true, "Player " + p.ActorNumber);
                    if (page == Page.Status) {
                        // The name label is shrunk by 188 units on the right, leaving room for the
                        // 180-wide state text anchored at the row's right edge.
                        var label = item.GetComponentInChildren<TextMeshProUGUI>(true); label.rectTransform.offsetMax = new Vector2(-188, 0);
                        var status = TextAt(item.transform, State(p), new Vector2(1, .5f), new Vector2(-8, 0), 180, 38, 23);
                        status.richText = true; status.alignment = TextAlignmentOptions.Left;
                    }
                }
                // BACK is pinned at y 622, so with 38-unit rows it spans -622 to -660, whatever
                // the number of players.
                y = 622;
                Row("BACK", () => Go(Page.Home));
                return;
            }
            if (page == Page.Gift || page == Page.Spawn) {
                bool spawning = page == Page.Spawn;
                var p = Selected();
                // Go redraws the page itself, so this call must return right after.
                if (!spawning && p == null) { Go(Page.Cosmetics); return; }
                TextAt(content.transform, spawning ? "COSMETIC BOXES · TRUCK" : p.NickName, new Vector2(.5f, 1), new Vector2(0, -y), RowWidth, 38, 28);
                y += 50;
                var names = new[] { "COMMON · GREEN", "UNCOMMON · BLUE", "RARE · PURPLE", "ULTRA RARE · GOLD" };
                var colors = new[] { "#8DED91", "#68B8FF", "#CF96FF", "#FFCA54" };
                bool available = spawning ? LevelBoxes.ManualAvailable() : Session.SupportsSingle(p);
                for (int i = 0; i < names.Length; i++) {
                    // tier is copied per iteration because the for loop variable is shared by all
                    // the closures.
                    int tier = i;
                    var item = Row(names[i], () => {
                        if (spawning) Session.Current.Status = LevelBoxes.SpawnManual(tier) ? names[tier] + " box spawned in the truck." : "Could not spawn box.";
                        else Session.Current.GiveSingle(Selected(), tier);
                    }, available);
                    var label = item.GetComponentInChildren<TextMeshProUGUI>(true); label.richText = true;
                    label.text = "<color=" + colors[i] + ">" + names[i] + "</color>";
                }
                if (!available) TextAt(content.transform, spawning ? "Available on a loaded level with a truck." : "Direct gifts require Multiplayer Plus 1.1.4+ on this player. Without it, extract cosmetic boxes to earn tokens.", new Vector2(.5f, 1), new Vector2(0, -y), RowWidth, 55, 21);
                // A 48-unit BACK row at 614 spans -614 to -662.
                y = 614; Row("BACK", () => Go(spawning ? Page.Home : Page.Cosmetics));
                return;
            }
            if (page == Page.Detail || page == Page.Confirm) {
                var p = Selected();
                // When the target is gone, both pages fall back to the player list.
                if (p == null) { Go(Page.Players); return; }
                var status = TextAt(content.transform, State(p), new Vector2(.5f, 1), new Vector2(0, -y), RowWidth, 32, 26);
                status.richText = true; status.alignment = TextAlignmentOptions.Left;
                y += 41;
                if (page == Page.Confirm) {
                    // Remove is called with the ban flag only when the pending action is BAN.
                    // Either way, the list page is shown next.
                    Row("CONFIRM " + action, () => { Session.Current.Remove(Selected(), action == "BAN"); Go(Page.Players); });
                    Row("CANCEL", () => Go(Page.Detail)); return;
                }
                Row("HEAL", () => Apply(Selected(), "HEAL"));
                Row("REVIVE", () => Apply(Selected(), "REVIVE"));
                Row("KILL", () => Apply(Selected(), "KILL"));
                // Muting is unavailable for the host's own player and for incompatible players.
                // The redraw flips the label.
                Row(Session.Current.Muted(p) ? "UNMUTE" : "MUTE", () => { Session.Current.ToggleMute(Selected()); Draw(); }, !p.IsLocal && Session.Compatible(p));
                Row("KICK", () => { action = "KICK"; Go(Page.Confirm); }, !p.IsLocal);
                Row("BAN", () => { action = "BAN"; Go(Page.Confirm); }, !p.IsLocal);
                Row("BACK", () => Go(Page.Players)); return;
            }
            // Page.Bans is the only page that reaches this point. Bans are sorted by key and shown
            // 8 per page. The clamp keeps banPage in range after unbans: 17 bans give a last page
            // of 16 / 8 = 2, and 0 bans give 0.
            var banned = Session.Bans().OrderBy(x => x.Key).ToList();
            banPage = Math.Min(banPage, Math.Max(0, (banned.Count - 1) / 8));
            // id is copied so each row's closure unbans its own entry.
            foreach (var ban in banned.Skip(8 * banPage).Take(8)) { string id = ban.Key; Row("UNBAN   " + ban.Value + "   " + id, () => { Session.Current.Unban(id); Draw(); }); }
            if (banned.Count == 0) { TextAt(content.transform, "No banned players", new Vector2(.5f, 1), new Vector2(0, -y), RowWidth, 36, 24); y += 42; }
            if (banPage > 0) Row("PREVIOUS", () => { banPage--; Draw(); });
            // NEXT appears while entries remain past this page. For example, page 1 with 17 bans
            // gives 16 < 17, so NEXT is shown.
            if ((banPage + 1) * 8 < banned.Count) Row("NEXT", () => { banPage++; Draw(); });
            Row("BACK", () => Go(Page.Home));
        }
        /// <summary>
        /// Applies the action to every player. A heal on a dead player sets the status message once
        /// for each of them.
        /// </summary>
        void All(bool revive) { foreach (var p in PhotonNetwork.PlayerList) Apply(p, revive ? "REVIVE" : "HEAL"); }
        /// <summary>
        /// Acts only when this client hosts, the player object is still the room's entry for that
        /// actor, and the avatar is owned by that player. REVIVE touches only dead avatars. HEAL
        /// and KILL stop on a dead avatar.
        /// </summary>
        static void Apply(Player p, string op) {
            if (!Session.Host || p == null || PhotonNetwork.CurrentRoom.GetPlayer(p.ActorNumber) != p) return;
            var a = p.IsLocal ? PlayerAvatar.instance : Avatar(p);
            if (!a || !a.playerHealth || (!p.IsLocal && (!a.photonView || a.photonView.Owner != p))) return;
            if (op == "REVIVE") { if (Dead(a)) a.Revive(false); return; }
            if (Dead(a)) { Session.Current.Status = "PLAYER IS ALREADY DEAD"; return; }
            int max = (int)MaxHP.GetValue(a.playerHealth);
            // Heals just the missing amount. For example, max 100 with hp 40 heals 60, and a full
            // player gets 0.
            if (op == "HEAL") a.playerHealth.HealOther(Math.Max(0, max - (int)HP.GetValue(a.playerHealth)), true);
            // The local player dies directly. Remote players take max + 1 damage, at least 1, so
            // 100 max deals 101.
            if (op == "KILL" && p.IsLocal) a.PlayerDeath(-1);
            else if (op == "KILL") a.playerHealth.HurtOther(Math.Max(1, max + 1), Vector3.zero, false, -1, false);
        }
    }
}
