/*
 * Runs a stopwatch from construction. At each Mark it records the time since the previous mark
 * under that name, and ToString lists the steps together with the running total.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Torlavex
{
    /// <summary>Times the chunks of a long synchronous load, so a freeze can say which one it was.</summary>
    public sealed class LoadSteps
    {
        readonly Stopwatch watch = Stopwatch.StartNew();
        readonly List<(string Name, double Ms)> steps = new List<(string, double)>();
        double last;

        public void Mark(string name)
        {
            // Also noted in the memory report, so a jump in memory can be tied to a step.
            MemoryReport.Mark("load step " + name);
            // Each step is timed from the previous Mark, or from construction for the first.
            double now = watch.Elapsed.TotalMilliseconds;
            steps.Add((name, now - last));
            last = now;
        }

        public double TotalMs => watch.Elapsed.TotalMilliseconds;

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var (name, ms) in steps)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(name).Append(' ').Append(ms.ToString("0", CultureInfo.InvariantCulture)).Append(" ms");
            }
            // The total is the time since construction and includes any time after the last Mark:
            // steps of 40 and 60 ms read at 130 ms give "a 40 ms, b 60 ms; total 130 ms".
            return sb.Append("; total ").Append(TotalMs.ToString("0", CultureInfo.InvariantCulture)).Append(" ms").ToString();
        }
    }
}
