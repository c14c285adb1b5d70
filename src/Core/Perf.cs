/*
 * Collects optional timing stats while Enabled is set. Enter and Exit bracket work on one shared
 * stopwatch, and Measure returns a Scope that, on Dispose, adds elapsed ticks to a per-feature
 * slot. EndFrame runs once per frame to track the worst frame. After each window it returns a
 * report and clears everything, including the public counters, which other code increments.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace IxraRio.Core
{
    public static class Perf
    {
        /// <summary>
        /// Each member's numeric value indexes s_names and the tick arrays, so this enum and
        /// s_names must keep the same order and count.
        /// </summary>
        public enum Feature { ExtraSlotsPanel, InventoryRules, SlotHotbar, CreatureHealth, ObjectHealth, ShipStatus, Clock, FarmGrid, ShiftHarvest, AreaRepair, Find, CookingTimers, ItemTooltip }

        public static bool Enabled;

        static readonly Stopwatch s_sw = new Stopwatch();
        static int s_depth;
        static double s_frameStartMs;
        static double s_worstFrameMs;
        static int s_frames;
        /// <summary>
        /// NaN means no window has started yet. The first EndFrame after a reset only records the
        /// time.
        /// </summary>
        static double s_windowStart = double.NaN;

        public static int Rescans;
        public static int OwnershipRequests;
        public static int StationLoans;

        static readonly string[] s_names = {
            "extra slots panel", "inventory rules", "slot hotkeys + potion bar",
            "creature health", "object health", "ship status", "clock", "farm grid",
            "shift harvest", "area repair", "/find", "cooking timers", "item tooltip"
        };
        /// <summary>
        /// Static fields initialise in the order they are written, so s_names must stay above these
        /// sizes.
        /// </summary>
        static readonly int s_featureCount = s_names.Length;
        static readonly long[] s_ticks = new long[s_featureCount];
        static readonly long[] s_worstTicks = new long[s_featureCount];
        static readonly int[] s_calls = new int[s_featureCount];

        public static Scope Measure(Feature feature)
        {
            // A default Scope has _start 0, which Dispose treats as nothing to record, so a using
            // block around Measure costs little when timing is off.
            if (!Enabled) return default;
            return new Scope((int)feature, Stopwatch.GetTimestamp());
        }

        static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        public static string FeatureReport(int frames)
        {
            var order = new int[s_featureCount];
            int n = 0;
            for (int i = 0; i < s_featureCount; i++) if (s_calls[i] > 0) order[n++] = i;
            if (n == 0) return null;
            // Features are sorted by total ticks, largest first.
            System.Array.Sort(order, 0, n, System.Collections.Generic.Comparer<int>.Create(
                (a, b) => s_ticks[b].CompareTo(s_ticks[a])));

            var sb = new StringBuilder("Perf by feature: ");
            for (int k = 0; k < n; k++) {
                int i = order[k];
                if (k > 0) sb.Append("; ");
                sb.Append(s_names[i]).Append(' ')
                  .Append((Ms(s_ticks[i]) / System.Math.Max(1, frames)).ToString("0.0000"))
                  .Append(" ms/frame (worst ")
                  .Append(Ms(s_worstTicks[i]).ToString("0.00"))
                  .Append(" ms, ")
                  .Append(s_calls[i])
                  .Append(" calls)");
            }
            return sb.ToString();
        }

        public readonly struct Scope : System.IDisposable
        {
            readonly int _feature;
            readonly long _start;
            internal Scope(int feature, long start) { _feature = feature; _start = start; }

            public void Dispose()
            {
                if (_start == 0) return;
                long dt = Stopwatch.GetTimestamp() - _start;
                s_ticks[_feature] += dt;
                if (dt > s_worstTicks[_feature]) s_worstTicks[_feature] = dt;
                s_calls[_feature]++;
            }
        }

        public static void Enter()
        {
            if (!Enabled) return;
            // Only the outermost Enter starts the stopwatch, so nested calls are not counted
            // twice. Exit at depth 0 is ignored.
            if (s_depth++ == 0) s_sw.Start();
        }

        public static void Exit()
        {
            if (!Enabled || s_depth <= 0) return;
            if (--s_depth == 0) s_sw.Stop();
        }

        public static string EndFrame(double now, double windowSeconds = 60)
        {
            // While timing is disabled, every call clears the data, so turning it on starts from
            // zero.
            if (!Enabled) { Reset(); return null; }

            double total = s_sw.Elapsed.TotalMilliseconds;
            // The stopwatch total keeps growing, so this frame's time is the growth since the last
            // call: 12.5 ms before and 13.1 ms now gives 0.6 ms.
            s_worstFrameMs = System.Math.Max(s_worstFrameMs, total - s_frameStartMs);
            s_frameStartMs = total;
            s_frames++;

            if (double.IsNaN(s_windowStart)) { s_windowStart = now; return null; }
            if (now - s_windowStart < windowSeconds) return null;

            // The average is all stopwatch time in the window divided by its frame count, with the
            // frame count clamped to at least 1.
            string line =
                $"Perf (last {now - s_windowStart:0} s): {total / System.Math.Max(1, s_frames):0.000} ms/frame on average, " +
                $"worst frame {s_worstFrameMs:0.00} ms, {Rescans} rescans, {OwnershipRequests} chest requests, {StationLoans} station feeds.";

            string byFeature = FeatureReport(s_frames);
            if (byFeature != null) line += "\n" + byFeature;

            Reset();
            // Reset sets the window start to NaN, so it is set back to now here and the next
            // window begins at once.
            s_windowStart = now;
            return line;
        }

        static void Reset()
        {
            s_sw.Reset();
            s_depth = 0;
            s_frameStartMs = s_worstFrameMs = 0;
            Rescans = OwnershipRequests = StationLoans = s_frames = 0;
            System.Array.Clear(s_ticks, 0, s_featureCount);
            System.Array.Clear(s_worstTicks, 0, s_featureCount);
            System.Array.Clear(s_calls, 0, s_featureCount);
            s_windowStart = double.NaN;
        }
    }
}
