using BepInEx;
using IxraRio.Core;
using IxraRio.Integration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace IxraRio.Addons {
    /// <summary>
    /// Console /tp command: named markers per player and world, kept in one text file, plus jumps
    /// to other players and pulling players over. All state is static, so it lives for the whole
    /// game session.
    /// </summary>
    internal static class TeleportCommands {
        private static TeleportMarkerStore s_store;
        private static readonly TeleportCooldown s_cooldown = new TeleportCooldown();
        private static bool s_registered;

        public static bool PortalItemsOn
            => Runtime.Settings.Enabled && Runtime.Settings.PortalItems;

        private static string StorePath => Path.Combine(Path.Combine(Paths.ConfigPath, "IxraRio"), "teleport-markers.txt");

        public static void Register() {
            // Guards against a second registration, which would add a second "tp" console command.
            if (s_registered) return;
            s_registered = true;
            // When the other mod owns /tp, no command is registered. Portal items depend only on
            // PortalItemsOn, so they keep working.
            if (Runtime.OtherModOwnsTeleportCommand()) {
                Log.Info("Teleport markers: Portal Ores & Teleport Markers provides /tp; IxraRio's /tp stays off (portal items still work).");
                return;
            }
            new Terminal.ConsoleCommand(
                "tp",
                "[create|delete|player|bring|list] <name> - teleport markers: /tp create <name>, /tp <name>, /tp delete <name>, /tp list, /tp player <name>, /tp bring <name|all> (host)",
                Run, false, false, false, false, false, false, Options, true);
        }

        private static void Run(Terminal.ConsoleEventArgs args) {
            Terminal term = args.Context;
            void say(string text) {
                term?.AddString("<color=#FFD27F>/tp</color> " + text);
            }

            ModSettings cfg = Runtime.Settings;
            Player me = Player.m_localPlayer;
            if (!cfg.Enabled || !cfg.TeleportMarkers) { say("is switched off (0 - Features → TeleportMarkers)."); return; }
            if (me == null || ZNet.instance == null || Game.instance == null) { say("works once you are in a world."); return; }
            // Any peer connection counts as multiplayer, so this also applies while hosting with
            // at least one player joined.
            if (!cfg.TeleportInMultiplayer && ZNet.instance.GetPeerConnections() > 0) {
                say("is switched off in multiplayer (F - Teleports → AllowInMultiplayer)."); return;
            }

            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            long worldId = ZNet.instance.GetWorldUID();
            TeleportMarkerStore store = Store();
            // Skip(1) drops the command word itself, so Parse sees only the words after "tp".
            TeleportCommand parsed = TeleportCommand.Parse(args.Args.Skip(1).ToList());

            switch (parsed.What) {
                case TeleportCommand.Kind.Help:
                    say("create <name> · <name> · delete <name> · list · player <name> · bring <name|all> (host)   (Tab suggests names; part of a name is enough)");
                    break;

                case TeleportCommand.Kind.List: {
                    List<TeleportMarker> mine = store.For(playerId, worldId);
                    if (mine.Count == 0) { say("no markers in this world yet: /tp create <name>"); break; }
                    Vector3 here = me.transform.position;
                    say($"{mine.Count}/{cfg.MaxMarkersPerWorld} markers:");
                    foreach (TeleportMarker m in mine) {
                        term?.AddString($"  {m.Name}  <color=#AAAAAA>{Mathf.RoundToInt(Vector3.Distance(here, new Vector3(m.X, m.Y, m.Z)))} m</color>");
                    }
                    break;
                }

                case TeleportCommand.Kind.Create: {
                    Vector3 p = me.transform.position;
                    Quaternion q = me.transform.rotation;
                    TeleportMarker marker = new TeleportMarker {
                        Name = parsed.Name, PlayerId = playerId, WorldId = worldId,
                        X = p.x, Y = p.y, Z = p.z, RotX = q.x, RotY = q.y, RotZ = q.z, RotW = q.w,
                        CreatedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    };
                    // Set refuses, with a reason in why, when the limit per world would be passed.
                    // Nothing is saved in that case.
                    if (!store.Set(marker, cfg.MaxMarkersPerWorld, out string why)) { say(why); break; }
                    Save();
                    say($"marker <b>{marker.Name}</b> saved here ({store.For(playerId, worldId).Count}/{cfg.MaxMarkersPerWorld}).");
                    break;
                }

                case TeleportCommand.Kind.Delete:
                    if (store.Delete(playerId, worldId, parsed.Name, out TeleportMarker deleted)) {
                        Save();
                        say($"marker <b>{deleted.Name}</b> deleted.");
                    } else {
                        say(NotFound(store.For(playerId, worldId).Select(m => m.Name), parsed.Name, "marker"));
                    }
                    break;

                case TeleportCommand.Kind.Go: {
                    TeleportMarker hit = store.Find(playerId, worldId, parsed.Name);
                    if (hit != null) {
                        Teleport(me, new Vector3(hit.X, hit.Y, hit.Z), new Quaternion(hit.RotX, hit.RotY, hit.RotZ, hit.RotW), hit.Name, say);
                    } else if (cfg.TeleportToPlayers && !string.IsNullOrEmpty(parsed.Name) && ToPlayer(me, parsed.Name, term, say)) {
                        // went to the player
                    } else {
                        say(NotFound(store.For(playerId, worldId).Select(x => x.Name), parsed.Name, "marker or player"));
                    }
                    break;
                }

                case TeleportCommand.Kind.Bring:
                    Bring(me, parsed.Name, say);
                    break;

                case TeleportCommand.Kind.Player:
                    if (!cfg.TeleportToPlayers) { say("teleporting to players is switched off (F - Teleports → ToPlayers)."); break; }
                    // ToPlayer also returns true after only sending a question to a far-away peer.
                    // The teleport then happens later in OnAnswer.
                    if (!ToPlayer(me, parsed.Name, term, say)) {
                        say(NotFound(AllOtherNames(me), parsed.Name, "player"));
                    }
                    break;
            }
        }

        /// <summary>
        /// /tp &lt;player&gt;: teleport next to someone this game can see (nearby or shared on the map). Anyone else
        /// is asked over RPC (AskWhere). False when nobody by that name is found.
        /// </summary>
        private static bool ToPlayer(Player p, string name, Terminal term, Action<string> say) {
            List<Named> visible = new List<Named>();
            foreach ((string got, Vector3 pos) in OtherPlayers(p)) {
                visible.Add(new Named(got, pos));
            }
            Named hit = TeleportMarkerStore.Match(visible, n => n.Name, name);
            if (hit == null) return AskWhere(p, name, term, say);
            Log.Info($"/tp: {hit.Name} is visible to this game (nearby or shared on the map), teleporting.");
            // The target spot is 1.5 m from the other player, on our side of them and on the
            // horizontal plane. The rotation then faces them.
            Vector3 from = p.transform.position - hit.Pos;
            from.y = 0f;
            // Within 0.1 m (0.01 squared) the direction is unreliable, so a fixed forward is used.
            Vector3 dir = from.sqrMagnitude > 0.01f ? from.normalized : Vector3.forward;
            Vector3 to = hit.Pos + dir * 1.5f;
            Teleport(p, to, Quaternion.LookRotation(-dir), hit.Name, say);
            return true;
        }

        /// <summary>/tp bring &lt;name|all&gt;: host only. Sends RPC_TeleportTo to the peer for those players' characters.</summary>
        private static void Bring(Player me, string query, Action<string> say) {
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null) return;
            // On a dedicated server the local game is not the server, so admins and hosts are let
            // through by the second check.
            if (!net.IsServer() && !net.LocalPlayerIsAdminOrHost()) { say("bring is for the host (or an admin)."); return; }
            string myName = me.GetPlayerName();
            // Our own name is excluded by an exact, case-sensitive match, the same way as in
            // AskWhere and AllOtherNames.
            List<ZNet.PlayerInfo> others = net.GetPlayerList().Where(i => !string.IsNullOrEmpty(i.m_name) && !string.Equals(i.m_name, myName, StringComparison.Ordinal)).ToList();
            if (others.Count == 0) { say("nobody else is connected."); return; }
            List<ZNet.PlayerInfo> picked;
            if (string.Equals(query, "all", StringComparison.OrdinalIgnoreCase)) {
                picked = others;
            } else {
                Named hit = TeleportMarkerStore.Match(others.Select(i => new Named(i.m_name, Vector3.zero)).ToList(), n => n.Name, query);
                if (hit == null) { say(NotFound(others.Select(i => i.m_name), query, "player")); return; }
                picked = others.Where(i => i.m_name == hit.Name).ToList();
            }
            Vector3 here = me.transform.position;
            int slot = 0;
            foreach (ZNet.PlayerInfo info in picked) {
                ZDOID ch = info.m_characterID;
                // A character id that is None, or has UserID 0, has no peer to route to, so the
                // player is skipped and the rest are still brought.
                if (ch.IsNone() || ch.UserID == 0) { say($"<b>{info.m_name}</b> has no character right now (loading or dead); try again in a moment."); continue; }
                // spread them on a ring around the host so they don't stack on one spot
                float ring = (slot++ * 137.5f + me.transform.eulerAngles.y + 180f) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(ring), 0f, Mathf.Cos(ring));
                Vector3 to = here + dir * 2f;
                // The teleport runs on the owner's game, routed by the character's UserID.
                // LookRotation(-dir) turns the player to face the host.
                ZRoutedRpc.instance.InvokeRoutedRPC(ch.UserID, ch, "RPC_TeleportTo", to, Quaternion.LookRotation(-dir), true);
                ZRoutedRpc.instance.InvokeRoutedRPC(ch.UserID, "ShowMessage", (int)MessageHud.MessageType.Center, myName + " brought you to them");
                Log.Info($"/tp bring: asked {info.m_name}'s game (peer {ch.UserID}) to teleport its character {ch} next to us.");
                say($"bringing <b>{info.m_name}</b> to you (their game shows the loading screen first).");
            }
        }

        /// <summary>Every other player's name we know of: those OtherPlayers lists plus everyone in the player list.</summary>
        private static IEnumerable<string> AllOtherNames(Player me) {
            // Case-insensitive, so the same name from both sources appears only once.
            HashSet<string> seen = new HashSet<string>(OtherPlayers(me).Select(o => o.Item1), StringComparer.OrdinalIgnoreCase);
            if (ZNet.instance != null) {
                string myName = me.GetPlayerName();
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) {
                    if (!string.IsNullOrEmpty(info.m_name) && !string.Equals(info.m_name, myName, StringComparison.Ordinal)) seen.Add(info.m_name);
                }
            }
            return seen;
        }

#region asking a player who you cannot see
        // A player far away is not visible to this game, so we ask their game over our own RPC whether it accepts
        // teleports and where it is, then teleport onto that one answer. Only an answer from the peer that was
        // asked, and in time, is taken.
        private const string RpcAsk = "IxraRio_TpWhere";
        private const string RpcAnswer = "IxraRio_TpHere";
        private const float AnswerSeconds = 6f;
        private static ZRoutedRpc s_rpcFor;
        private static long s_askUid;
        private static string s_askName;
        private static float s_askUntil;
        private static Terminal s_askTerm;

        public static void RegisterRpcs() {
            ZRoutedRpc reg = ZRoutedRpc.instance;
            // Registration is repeated when a new ZRoutedRpc instance exists (a new session), and
            // skipped for one already handled.
            if (reg == null || reg == s_rpcFor) return;
            s_rpcFor = reg;
            reg.Register<string>(RpcAsk, OnAsk);
            reg.Register<ZPackage>(RpcAnswer, OnAnswer);
        }

        private static void TermSay(Terminal term, string text) {
            if (term != null) { term.AddString("<color=#FFD27F>/tp</color> " + text); return; }
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "/tp " + text);
        }

        /// <summary>Ask a far-away peer where it is; false when nobody by that name is connected.</summary>
        private static bool AskWhere(Player me, string query, Terminal term, Action<string> say) {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            RegisterRpcs();
            string myName = me.GetPlayerName();
            List<ZNet.PlayerInfo> others = ZNet.instance.GetPlayerList().Where(i => !string.IsNullOrEmpty(i.m_name) && !string.Equals(i.m_name, myName, StringComparison.Ordinal)).ToList();
            Named hit = TeleportMarkerStore.Match(others.Select(i => new Named(i.m_name, Vector3.zero)).ToList(), n => n.Name, query);
            if (hit == null) return false;
            ZNet.PlayerInfo info = others.First(i => i.m_name == hit.Name);
            // Without a character there is no peer to ask. Returning false makes the caller report
            // "not found".
            if (info.m_characterID.UserID == 0) return false;
            // Only one question is tracked at a time. A new ask replaces any pending one, and an
            // answer to the earlier ask is then ignored.
            s_askUid = info.m_characterID.UserID;
            s_askName = info.m_name;
            // The answer window is AnswerSeconds (6 s) of game time from now. Tick and OnAnswer
            // compare against it.
            s_askUntil = Time.time + AnswerSeconds;
            s_askTerm = term;
            ZRoutedRpc.instance.InvokeRoutedRPC(s_askUid, RpcAsk, myName);
            Log.Info($"/tp: asked {s_askName} (peer {s_askUid}) where they are.");
            say($"asking <b>{s_askName}</b> where they are...");
            return true;
        }

        /// <summary>Answer someone asking where we are -- only if we accept teleports at all.</summary>
        private static void OnAsk(long sender, string askerName) {
            ModSettings cfg = Runtime.Settings;
            Player me = Player.m_localPlayer;
            // No answer is sent at all here, so the asker ends with the timeout message from Tick.
            if (me == null || !cfg.Enabled || !cfg.TeleportMarkers) {
                Log.Info($"/tp: {askerName} (peer {sender}) asked where we are; not answered (no character yet, or teleports are switched off).");
                return;
            }
            bool accept = cfg.OthersCanTeleportToMe;
            Log.Info($"/tp: {askerName} (peer {sender}) asked where we are; answered {(accept ? "with our position" : "no (OthersCanTeleportToMe is off)")}.");
            ZPackage pkg = new ZPackage();
            // Write order (bool, position, name) must match the reads in OnAnswer. When refusing,
            // the position sent is zero.
            pkg.Write(accept);
            pkg.Write(accept ? me.transform.position : Vector3.zero);
            pkg.Write(me.GetPlayerName());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, pkg);
            if (accept && !string.IsNullOrEmpty(askerName)) me.Message(MessageHud.MessageType.TopLeft, askerName + " is teleporting to you.");
        }

        /// <summary>Someone answered our ask: only if it was them, in time, and they accept -- then go there.</summary>
        private static void OnAnswer(long sender, ZPackage pkg) {
            // Accepts only the peer that was asked, while a question is pending, and not after the
            // deadline. This drops late, duplicate or unrequested answers.
            if (sender != s_askUid || s_askName == null || Time.time > s_askUntil) {
                Log.Info($"/tp: an answer from peer {sender} came too late or wasn't asked for; ignored.");
                return;
            }
            string who = s_askName;
            Terminal term = s_askTerm;
            Log.Info($"/tp: {who} answered.");
            // Cleared before reading, so a second answer from the same peer is ignored and Tick
            // does not also report a timeout.
            s_askName = null;
            s_askUid = 0;
            bool accept = pkg.ReadBool();
            Vector3 pos = pkg.ReadVector3();
            string got = pkg.ReadString();
            Player me = Player.m_localPlayer;
            if (me == null) return;
            if (!accept) {
                TermSay(term, $"<b>{who}</b> doesn't accept teleports to them (their F - Teleports -> OthersCanTeleportToMe).");
                return;
            }
            Vector3 from = me.transform.position - pos;
            from.y = 0f;
            Vector3 dir = from.sqrMagnitude > 0.01f ? from.normalized : Vector3.forward;
            // Same 1.5 m placement as ToPlayer. The name the peer sent is preferred, and the asked
            // name is used when it is empty.
            Teleport(me, pos + dir * 1.5f, Quaternion.LookRotation(-dir), string.IsNullOrEmpty(got) ? who : got, t => TermSay(term, t));
        }

        /// <summary>No answer in time is reported once.</summary>
        public static void Tick() {
            // Clearing s_askName afterwards makes the timeout message appear only once.
            if (s_askName == null || Time.time <= s_askUntil) return;
            Log.Info($"/tp: no answer from {s_askName} (peer {s_askUid}) in {AnswerSeconds} s.");
            TermSay(s_askTerm, $"no answer from <b>{s_askName}</b>: they need IxraRio 1.6.0 or newer, or can share their position on the map; the host can also pull you over with /tp bring.");
            s_askName = null;
            s_askUid = 0;
        }
#endregion

        private static void Teleport(Player p, Vector3 pos, Quaternion rot, string what, Action<string> say) {
            ModSettings cfg = Runtime.Settings;
            // The cooldown is checked before anything else, so a waiting player gets the remaining
            // seconds, rounded up.
            if (!s_cooldown.Ready(Time.time, out float left)) { say($"wait {Mathf.CeilToInt(left)} s."); return; }
            if (p.IsTeleporting()) return;
            // With portal items off and MarkersFollowPortalRules on, markers obey vanilla's portal rule.
            if (!PortalItemsOn && cfg.MarkersFollowPortalRules && !p.IsTeleportable(false)) {
                // vanilla's own refusal notice, in the player's language
                p.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }
            float dist = (pos - p.transform.position).sqrMagnitude;
            // Compared squared to avoid a square root. For example, 70 m away gives 4900 > 4096,
            // so the flag is true beyond 64 m.
            bool keepDust = dist > 64f * 64f;
            // The game's own TeleportTo; it refuses while already teleporting. No cooldown for a move that never started.
            if (!p.TeleportTo(pos, rot, keepDust)) {
                Log.Info("/tp: the game refused the teleport (already teleporting, or not ready).");
                say("can't teleport right now, try again in a moment.");
                return;
            }
            // The cooldown starts only after TeleportTo accepted the move.
            s_cooldown.Start(Time.time, cfg.TeleportCooldown);
            say($"teleporting to <b>{what}</b>.");
        }

        private static List<(string Name, Vector3 Pos)> OtherPlayers(Player me) {
            List<(string, Vector3)> list = new List<(string, Vector3)>();
            // Case-insensitive dedupe. Because nearby players are added first, their live position
            // wins over the map position of the same name.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Players loaded nearby first, with their current position.
            foreach (Player op in Player.GetAllPlayers()) {
                if (op == null || op == me) continue;
                string name = op.GetPlayerName();
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                list.Add((name, op.transform.position));
            }
            // Then everyone in the player list who shares their position on the map.
            if (ZNet.instance != null) {
                string myName = me.GetPlayerName();
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) {
                    if (string.IsNullOrEmpty(info.m_name) || string.Equals(info.m_name, myName, StringComparison.Ordinal)) continue;
                    // m_publicPosition is false when a player does not share their position on the map.
                    if (!info.m_publicPosition || !seen.Add(info.m_name)) continue;
                    list.Add((info.m_name, info.m_position));
                }
            }
            return list;
        }

        private static string NotFound(IEnumerable<string> names, string query, string what) {
            // With an empty query, up to 12 known names are shown. Otherwise up to 8 names that
            // contain the folded query are shown, and zero or one of them counts as "not found".
            if (string.IsNullOrEmpty(query)) return "which " + what + "? " + string.Join(", ", names.Take(12));
            string folded = TeleportMarkerStore.Fold(query);
            List<string> near = names.Where(n => TeleportMarkerStore.Fold(n).Contains(folded)).Take(8).ToList();
            return near.Count <= 1 ? $"no {what} called '{query}'." : $"'{query}' matches several: {string.Join(", ", near)}";
        }

        /// <summary>
        /// Tab-completion source. Subcommands always come first, and markers and player names are
        /// added only inside a loaded world.
        /// </summary>
        private static List<string> Options() {
            List<string> names = new List<string> { "create", "delete", "list", "player", "bring", "help" };
            try {
                if (Player.m_localPlayer != null && ZNet.instance != null && Game.instance != null) {
                    long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
                    long worldId = ZNet.instance.GetWorldUID();
                    names.AddRange(Store().For(playerId, worldId).Select(m => m.Name));
                    if (Runtime.Settings.TeleportToPlayers) {
                        names.AddRange(OtherPlayers(Player.m_localPlayer).Select(x => x.Name));
                    }
                }
            } catch (Exception) {
                // the lists above are optional; Tab must never throw
            }
            return names;
        }

        private sealed class Named {
            public readonly string Name;
            public readonly Vector3 Pos;
            public Named(string n, Vector3 p) { Name = n; Pos = p; }
        }

        /// <summary>
        /// Loaded lazily on first use and then kept in memory. Problems with single lines are only
        /// logged, and the rest of the file still loads.
        /// </summary>
        private static TeleportMarkerStore Store() {
            if (s_store != null) return s_store;
            List<string> problems = new List<string>();
            try {
                // A missing file is not an error; it simply starts an empty store.
                s_store = File.Exists(StorePath) ? TeleportMarkerStore.Parse(File.ReadAllText(StorePath), problems) : new TeleportMarkerStore();
                foreach (string line in problems) Log.Warn("teleport-markers.txt: " + line);
            } catch (Exception ex) {
                // Not kept: the next use reads the file again, and until then nothing is saved over it.
                Log.Warn("Teleport markers could not be read (" + ex.Message + "); showing none for now. The file was not changed.");
                return new TeleportMarkerStore();
            }
            return s_store;
        }

        private static void Save() {
            if (s_store == null) { Log.Warn("Teleport markers were not saved: their file could not be read."); return; }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
                // Writes to a temp file first, so a failed write leaves the existing file whole.
                // Replace keeps the previous file as .bak.
                string tmp = StorePath + ".tmp";
                File.WriteAllText(tmp, s_store.Serialize());
                if (File.Exists(StorePath)) {
                    File.Replace(tmp, StorePath, StorePath + ".bak");
                } else {
                    // File.Replace needs an existing target, so the first save moves the temp file
                    // into place instead.
                    File.Move(tmp, StorePath);
                }
            } catch (Exception ex) {
                // A failed save is only logged. The in-memory store keeps the change for this
                // session.
                Log.Warn("Teleport markers could not be saved: " + ex.Message);
            }
        }
    }
}
