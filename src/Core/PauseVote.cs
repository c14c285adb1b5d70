/*
 * Tracks one pause vote. The starter counts as a yes, each voter id holds one vote that can be
 * changed, and Result turns the counts and time left into Open, Passed or Failed for Line and
 * Verdict to describe.
 */
using System.Collections.Generic;

namespace IxraRio.Core
{
    public sealed class PauseVote
    {
        public enum Outcome { Open, Passed, Failed }

        public readonly string Starter;
        public readonly double StartedAt;
        public readonly float Seconds;
        public readonly int Players;

        readonly Dictionary<long, bool> _votes = new Dictionary<long, bool>();

        public PauseVote(string starter, long starterId, double startedAt, float seconds, int players)
        {
            Starter = starter ?? "";
            StartedAt = startedAt;
            Seconds = seconds;
            // Players is clamped to at least 1, so with one player the starter's yes passes at
            // once.
            Players = System.Math.Max(1, players);
            _votes[starterId] = true;
        }

        public int Yes { get { int n = 0; foreach (bool v in _votes.Values) if (v) n++; return n; } }
        public int No => _votes.Count - Yes;
        public int Voted => _votes.Count;

        public bool Cast(long voter, bool yes)
        {
            // Repeating the same vote returns false and changes nothing. Switching sides returns
            // true.
            if (_votes.TryGetValue(voter, out bool had) && had == yes) return false;
            _votes[voter] = yes;
            return true;
        }

        public double Left(double now) => System.Math.Max(0, Seconds - (now - StartedAt));

        /// <summary>
        /// Requires a strict majority, so with 4 players 3 yes votes are needed.
        /// </summary>
        public bool Passed => Yes * 2 > Players;
        /// <summary>
        /// Fails early when the yes votes plus every player who has not voted still fall short.
        /// With 4 players, 1 yes and 2 no: (1+1)·2 = 4, which is not a majority.
        /// </summary>
        public bool CannotPass => (Yes + (Players - Voted)) * 2 <= Players;

        public Outcome Result(double now)
        {
            // Checked first, so a vote that passes at the deadline still passes.
            if (Passed) return Outcome.Passed;
            if (CannotPass || Voted >= Players || Left(now) <= 0) return Outcome.Failed;
            return Outcome.Open;
        }

        public string Line(double now)
        {
            return string.Format(
                "{0} asks to PAUSE: type 1 = pause, 2 = keep playing   ({1} yes, {2} no of {3}, {4} s)",
                Starter, Yes, No, Players, System.Math.Ceiling(Left(now)));
        }

        public string Verdict(Outcome o)
        {
            if (o == Outcome.Passed) return string.Format("Vote passed ({0} of {1}): game paused. /resume to continue", Yes, Players);
            return string.Format("Vote failed ({0} of {1} for the pause): the game goes on", Yes, Players);
        }
    }
}
