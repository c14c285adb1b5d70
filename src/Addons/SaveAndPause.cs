using BepInEx.Configuration;
using IxraRio.Core;
using IxraRio.Integration;
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxraRio.Addons
{
    // 0 - Features → SaveAndPause: hold the co-op game so everyone can step away.
    //
    // The host, or a player alone, holds it at once with /pause or the pause key. With others
    // connected /pause opens a vote that players answer with 1 (pause) or 2 (keep playing).
    // /resume on a held game starts a countdown on the host (Features → SaveAndPause →
    // ResumeSeconds) before the hold is lifted. While the hold is on, the host keeps sending
    // ZDOs and periodic data to its peers by hand and re-announces the hold every 5 seconds.
    internal class SaveAndPause : MonoBehaviour
    {
        public static KeyboardShortcut PauseKey = new KeyboardShortcut(KeyCode.P);

        private const string RpcPause = "IxraRio_Pause";
        private const string RpcSnapshot = "IxraRio_Snapshot";
        private const string RpcVoteAsk = "IxraRio_VoteAsk";
        private const string RpcVoteCast = "IxraRio_VoteCast";
        private const string RpcVoteLine = "IxraRio_VoteLine";
        private const string RpcResumeAsk = "IxraRio_ResumeAsk";

        private static bool s_hold;
        private static ZRoutedRpc s_rpcFor;
        private float _nextBroadcast;
        private float _nextLine;
        private GUIStyle _style;
        private GUIStyle _voteStyle;

        // Vote state. s_vote/s_resumeAt are host-side; s_line/s_voteOpen are mirrored onto the
        // clients by RPC so everyone sees the vote and the countdown.
        private static PauseVote s_vote;
        private static string s_line = "";
        private static bool s_voteOpen;
        private static double s_resumeAt = double.NaN;
        private static int s_resumeShown = -1;
        private static float s_lineUntil;

        // Looked up once; invoked by hand while the hold is on so the peers keep receiving data.
        private static readonly MethodInfo s_sendZdos = AccessTools.Method(typeof(ZDOMan), "SendZDOToPeers2");
        private static readonly MethodInfo s_sendPeriodic = AccessTools.Method(typeof(ZNet), "SendPeriodicData");

        public static bool Held => s_hold;
        public static bool VoteOpen => s_voteOpen && Player.m_localPlayer != null;

        private static bool On => Runtime.Settings.Enabled && Runtime.Settings.SaveAndPause;
        private static double Now => Time.unscaledTimeAsDouble;

        private void Update()
        {
            ZNet net = ZNet.instance;
            if (net == null || Player.m_localPlayer == null)
            {
                // Out of a world all state is dropped, so a later session never starts held or
                // with a stale vote or countdown.
                s_hold = false; s_vote = null; s_voteOpen = false; s_line = ""; s_resumeAt = double.NaN;
                return;
            }

            // This is called every frame but only registers when ZRoutedRpc.instance has changed,
            // which covers a new session's RPC instance.
            RegisterRpcs();
            SaveTools.Tick();

            if (On && KeyDown(PauseKey) && TakesKeys())
            {
                Toggle(null, false);
            }

            if (!On)
            {
                // Switching the feature off lifts the hold and drops any vote and resume countdown
                // on this machine only. No RPC is sent, so peers keep their own state until they
                // switch it off too.
                if (s_hold || s_vote != null) { s_hold = false; s_vote = null; s_voteOpen = false; s_line = ""; s_resumeAt = double.NaN; }
                return;
            }
            // A zero s_lineUntil means the line stays until it is replaced. Only timed lines
            // expire here.
            if (s_lineUntil > 0f && Time.unscaledTime > s_lineUntil) { s_line = ""; s_lineUntil = 0f; }

            if (net.IsServer()) HostTick(net);

            if (!s_hold) return;

            float dt = Time.unscaledDeltaTime;
            if (net.IsServer() && net.GetPeerConnections() > 0)
            {
                // Both calls run once per frame with this frame's real delta. Reflection is used
                // because the shown code reaches the methods only by name. A null lookup leaves
                // the peers without these manual sends.
                s_sendZdos?.Invoke(ZDOMan.instance, new object[] { dt });
                s_sendPeriodic?.Invoke(net, new object[] { dt });
                // The hold is re-announced every few seconds, so a client that joined during the
                // pause learns of it too.
                if (Time.unscaledTime >= _nextBroadcast)
                {
                    // The timer is reset before the broadcast, so an exception in the RPC still
                    // waits 5 s before the next try.
                    _nextBroadcast = Time.unscaledTime + 5f;
                    // Target 0 sends to every peer. RPC_Pause ignores it on the host itself and on
                    // clients that already match.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPause, true);
                }
            }
        }

        // Host-side, every frame: settles a running vote and counts down a requested resume,
        // both in real time.
        private void HostTick(ZNet net)
        {
            if (s_vote != null)
            {
                // Time is read with Now on unscaled real time, so the vote deadline still passes
                // while the game clock is stopped.
                PauseVote.Outcome r = s_vote.Result(Now);
                if (r == PauseVote.Outcome.Open)
                {
                    // Once a second: the deadline reads as a countdown.
                    if (Time.unscaledTime >= _nextLine)
                    {
                        _nextLine = Time.unscaledTime + 1f;
                        ShowLine(open: true, s_vote.Line(Now), 0f);
                    }
                    // While a vote is open, the resume countdown below is not processed for that
                    // frame.
                    return;
                }
                string verdict = s_vote.Verdict(r);
                Log.Info($"Pause vote: {verdict} ({s_vote.Yes} yes, {s_vote.No} no, {s_vote.Players} players).");
                s_vote = null;
                ShowLine(open: false, verdict, 6f);
                // The verdict line is sent before the hold, so clients get the result text just
                // ahead of the pause RPC.
                if (r == PauseVote.Outcome.Passed) SetHold(net, true, null);
            }

            if (!double.IsNaN(s_resumeAt))
            {
                // Seconds left rounded up, so the line never shows 0 while a second remains.
                int left = (int)Math.Ceiling(s_resumeAt - Now);
                if (left <= 0)
                {
                    s_resumeAt = double.NaN;
                    s_resumeShown = -1;
                    // The empty line with 0 seconds clears the countdown text on the host and,
                    // through RpcVoteLine, on the clients.
                    ShowLine(open: false, "", 0f);
                    SetHold(net, false, null);
                    return;
                }
                // The line is sent only when the shown number changes, which is about one RPC per
                // second rather than one per frame.
                if (left != s_resumeShown)
                {
                    s_resumeShown = left;
                    ShowLine(open: false, $"Resuming in {left}...", 0f);
                }
            }
        }

        // ----------------------------------------------------------------- HUD (every client)
        private void OnGUI()
        {
            if (Player.m_localPlayer == null) return;
            if (_style == null)
            {
                // The styles are built lazily inside OnGUI because GUI.skin is only usable during
                // a GUI call.
                _style = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.85f, 0.4f) } };
                _voteStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.95f, 0.75f) } };
            }
            // "/resume to continue" only shows while no countdown runs. On clients s_resumeAt
            // stays NaN, so they always see the full text.
            if (s_hold) GUI.Label(new Rect(0, Screen.height * 0.18f, Screen.width, 50), double.IsNaN(s_resumeAt) ? "PAUSED - /resume to continue" : "PAUSED", _style);
            // The vote line sits below the pause banner when both show, moved down by the banner's
            // 50 px height.
            if (s_line.Length > 0) GUI.Label(new Rect(0, Screen.height * 0.18f + (s_hold ? 50 : 0), Screen.width, 40), s_line, _voteStyle);
        }

        // ------------------------------------------------------------------- RPCs
        // Registered once per routed RPC instance.
        private static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Comparing by reference catches a new ZRoutedRpc per session, so handlers are
            // registered again for it and never twice on the same one.
            if (rpc == null || ReferenceEquals(rpc, s_rpcFor)) return;
            s_rpcFor = rpc;
            rpc.Register<bool>(RpcPause, RPC_Pause);
            rpc.Register<string>(RpcSnapshot, (sender, stamp) => SaveTools.OnHostSnapshot(sender, stamp));
            rpc.Register<string>(RpcVoteAsk, RPC_VoteAsk);
            rpc.Register<bool>(RpcVoteCast, RPC_VoteCast);
            rpc.Register<bool, string>(RpcVoteLine, RPC_VoteLine);
            rpc.Register<string>(RpcResumeAsk, RPC_ResumeAsk);
        }

        public static void TellSnapshot(string stamp) =>
            ZRoutedRpc.instance?.InvokeRoutedRPC(0, RpcSnapshot, stamp);

        private static bool KeyDown(KeyboardShortcut k)
        {
            // A bind with no main key never fires. Every modifier must be held while the main key
            // goes down.
            if (k.MainKey == KeyCode.None || !BepInEx.UnityInput.Current.GetKeyDown(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers) if (!BepInEx.UnityInput.Current.GetKey(m)) return false;
            return true;
        }

        // A key bind never fires in a menu, a console or a text field.
        private static bool TakesKeys()
        {
            return !CraftSearch.Typing && !global::Console.IsVisible()
                && !(Chat.instance != null && Chat.instance.HasFocus()) && !TextInput.IsVisible() && !Minimap.InTextInput() && !Menu.IsVisible();
        }

        // ---------------------------------------------------------------- pausing
        private static string MyName()
        {
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Someone";
        }

        // now=true: the host holds the game at once without a vote; a client is refused.
        // Otherwise a host alone holds it at once, a host with others around opens a vote they
        // answer with 1 or 2, and a client asks the host to open that vote.
        public static void Toggle(Terminal t, bool now)
        {
            ZNet net = ZNet.instance;
            if (!On) { t?.AddString("pause is switched off (0 - Features → SaveAndPause)."); return; }
            if (net == null || Player.m_localPlayer == null) { t?.AddString("pause works once you are in a world."); return; }

            if (s_hold)
            {
                Resume(t);
                return;
            }

            bool server = net.IsServer();
            int players = net.GetNrOfPlayers();
            // With now=true, or a host alone (players <= 1), the game is held at once. Every other
            // case goes to a vote.
            if (now || (server && players <= 1))
            {
                if (!server) { Say(t, "Only the host can pause without a vote; /pause starts a vote."); return; }
                SetHold(net, true, t);
                return;
            }

            // The host votes under its own UID, which lets the vote tell its starter's vote apart
            // from others.
            if (server) StartVote(net, MyName(), ZNet.GetUID(), t);
            else { ZRoutedRpc.instance.InvokeRoutedRPC(RpcVoteAsk, MyName()); Say(t, "Asked for a pause vote (the host needs IxraRio)."); }
        }

        // The host starts the resume countdown itself; a client asks the host for it.
        public static void Resume(Terminal t)
        {
            ZNet net = ZNet.instance;
            if (!On) { t?.AddString("pause is switched off (0 - Features → SaveAndPause)."); return; }
            if (net == null || Player.m_localPlayer == null) return;
            if (!s_hold) { Say(t, "The game is not paused."); return; }

            if (net.IsServer())
            {
                StartResume(net, MyName());
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcResumeAsk, MyName());
            Say(t, "Asked the host to resume.");
        }

        private static void StartVote(ZNet net, string starter, long starterId, Terminal t)
        {
            if (s_vote != null)
            {
                Say(t, "A pause vote is already running: type 1 or 2.");
                return;
            }
            // The vote takes its player count now. Players who join or leave later do not change
            // it.
            s_vote = new PauseVote(starter, starterId, Now, Runtime.Settings.PauseVoteSeconds, net.GetNrOfPlayers());
            Log.Info($"Pause vote: started by {starter}, {s_vote.Players} players, {s_vote.Seconds:0} s.");
            ShowLine(open: true, s_vote.Line(Now), 0f);
            MessageHud.instance?.MessageAll(MessageHud.MessageType.Center, $"{starter} asks to pause the game: type 1 (pause) or 2 (keep playing) in chat");
            // MessageAll may not show on the host's own screen, so the host's player gets the
            // prompt directly too.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"{starter} asks to pause the game: type 1 (pause) or 2 (keep playing) in chat", 0, null, false);
            // Result is called once right away. The return value is not used here, and HostTick
            // checks it again next frame.
            s_vote.Result(Now);
        }

        // Host-side door for every /resume: the host's own and a client's over the routed RPC.
        private static void StartResume(ZNet net, string who)
        {
            // A second /resume while a countdown runs is ignored, so the deadline is never pushed
            // back.
            if (!double.IsNaN(s_resumeAt)) return;
            float seconds = Runtime.Settings.PauseResumeSeconds;
            s_resumeAt = Now + seconds;
            s_resumeShown = -1;
            Log.Info($"Pause: {who} asked to resume; {seconds:0} s countdown.");
            // A zero or negative ResumeSeconds sets the deadline to now. HostTick then sees left
            // <= 0 and lifts the hold on the next frame.
            if (seconds <= 0f) s_resumeAt = Now;
        }

        private static void SetHold(ZNet net, bool on, Terminal t)
        {
            // Repeated calls with the same state do nothing, so there are no duplicate broadcasts
            // or messages.
            if (s_hold == on) return;
            s_hold = on;
            int peers = net.GetPeerConnections();
            if (peers > 0)
            {
                // The RPC and chat message go out only when peers exist. A lone host changes just
                // its own state.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPause, on);
                MessageHud.instance?.MessageAll(MessageHud.MessageType.Center, on ? "Game paused. /resume to continue" : "Game resumed");
            }
            string line = on ? $"Game paused{(peers > 0 ? $" for you and {peers} connected (the clock stops for everyone; players without IxraRio still move)" : "")}. /resume or {PauseKey} resumes." : "Game resumed.";
            Log.Info("Pause: " + line);
            Say(t, line);
        }

        // The local player's own cast: counted directly on the host, sent to the host from a client.
        public static void CastLocal(bool yes)
        {
            ZNet net = ZNet.instance;
            if (net == null || !On) return;
            // The host counts its own vote under its UID. A client sends only the bool, and the
            // host identifies it by the RPC sender.
            if (net.IsServer()) HostCast(ZNet.GetUID(), yes, MyName());
            else ZRoutedRpc.instance.InvokeRoutedRPC(RpcVoteCast, yes);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, yes ? "You voted to pause" : "You voted to keep playing", 0, null, false);
        }

        private static void HostCast(long voter, bool yes, string who)
        {
            if (s_vote == null) return;
            if (s_vote.Cast(voter, yes)) Log.Info($"Pause vote: {who} voted {(yes ? "pause" : "keep playing")} ({s_vote.Yes} yes, {s_vote.No} no of {s_vote.Players}).");
        }

        private static void ShowLine(bool open, string line, float seconds)
        {
            s_voteOpen = open;
            s_line = line ?? "";
            s_lineUntil = seconds > 0f ? Time.unscaledTime + seconds : 0f;
            // Every host line is mirrored to clients. Clients rebuild the expiry themselves in
            // RPC_VoteLine.
            if (ZNet.instance != null && ZNet.instance.GetPeerConnections() > 0) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcVoteLine, open, s_line);
        }

        private static string PeerName(long sender)
        {
            ZNetPeer p = ZNet.instance?.GetPeer(sender);
            return p != null && !string.IsNullOrEmpty(p.m_playerName) ? p.m_playerName : "A player";
        }

        private static void RPC_Pause(long sender, bool on)
        {
            ZNet net = ZNet.instance;
            // Only clients apply the pause state from the RPC. The host is the one that sets it,
            // through SetHold.
            if (net == null || net.IsServer() || !On) return;
            if (s_hold == on) return;
            s_hold = on;
            Log.Info(on ? "Pause: the host paused the game." : "Pause: the host resumed the game.");
        }

        private static void RPC_VoteAsk(long sender, string starter)
        {
            ZNet net = ZNet.instance;
            // A vote request is refused while held, since there is nothing to pause.
            if (net == null || !net.IsServer() || !On || s_hold) return;
            StartVote(net, string.IsNullOrEmpty(starter) ? PeerName(sender) : starter, sender, null);
        }

        private static void RPC_VoteCast(long sender, bool yes)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || !On) return;
            HostCast(sender, yes, PeerName(sender));
        }

        private static void RPC_VoteLine(long sender, bool open, string line)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || !On) return;
            s_voteOpen = open;
            s_line = line ?? "";
            // Verdict lines fade after 6 s, matching the host. Open-vote lines and empty lines
            // never expire on their own.
            s_lineUntil = open || s_line.Length == 0 ? 0f : Time.unscaledTime + 6f;
        }

        private static void RPC_ResumeAsk(long sender, string who)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || !On || !s_hold) return;
            // A name from the client is used as given; when empty, the host falls back to the
            // peer's name.
            StartResume(net, string.IsNullOrEmpty(who) ? PeerName(sender) : who);
        }

        public static void Say(Terminal t, string line)
        {
            if (t != null)
            {
                t.AddString(line);
                return;
            }
            // With no terminal, for example from the key bind or an RPC, the text goes to the
            // centre of the screen.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, line, 0, null, false);
        }
    }
}
