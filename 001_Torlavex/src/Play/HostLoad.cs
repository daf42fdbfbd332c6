/*
 * Reads the one-minute load average through getloadavg, or a test override, and compares it with
 * the processor count to decide whether the host is busy.
 */
using System;
using System.Runtime.InteropServices;

namespace Torlavex.Play {
/// <summary>
/// The host's load average, for a check that runs slower when the machine is contended.
///
/// <c>getloadavg</c> is tried from libc and then from libSystem; where neither resolves, the load is
/// unknown rather than assumed.
/// </summary>
public static class HostLoad {
    /// <summary>A value to answer instead of a real reading, or null for a real reading.</summary>
    public static Func<double?> ForTests;

    [DllImport("libc", EntryPoint = "getloadavg")]
    static extern int LibcLoad([Out] double[] loads, int count);

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "getloadavg")]
    static extern int SystemLoad([Out] double[] loads, int count);

    /// The one-minute average, or null where neither entry point resolved.
    public static double? OneMinute() {
        if (ForTests != null) return ForTests();
        var loads = new double[1];
        // getloadavg returns how many samples it filled, so only 1 counts as a reading; an entry
        // point that cannot be loaded throws, and the next one is tried.
        try { if (LibcLoad(loads, 1) == 1) return loads[0]; } catch (Exception) { }
        try { if (SystemLoad(loads, 1) == 1) return loads[0]; } catch (Exception) { }
        return null;
    }

    /// Busy means the one minute average is above the cores counted; a machine whose load cannot be read
    /// is treated as not busy.
    public static bool Busy(out string text) {
        var load = OneMinute();
        var cores = Environment.ProcessorCount;
        text = load.HasValue ? $"load {load.Value:0.0} on {cores} cores" : $"load unknown, {cores} cores";
        // Load 9.3 on 8 cores is busy; 8.0 on 8 cores is not, because the test is strictly
        // greater.
        return load.HasValue && load.Value > cores;
    }
}
}
