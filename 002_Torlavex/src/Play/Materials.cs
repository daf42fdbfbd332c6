/*
 * Keeps the world's materials in a JSON "materials" object, with every amount in tenths of a unit.
 * Reads go through small getters that treat anything missing or non-integer as absent. Every write
 * goes through Store, which rebuilds the object and carries unknown keys across. The bin and the
 * chipper are clocks in ms whose output is worked out from elapsed time (BinNow, and Now through
 * the Chain helpers and a binary search). A settle call writes that output into the stored amounts
 * and must run before any amount, switch or speed changes, so past time counts at the old state.
 * Plant-clearing yields and fence edits are valued here too, and their wood goes through
 * ChangeWood.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    /// <summary>The world's materials — wood, clippings and fertilizer, all kept in tenths of a unit — together with
    /// the compost bin (clippings into fertilizer) and the chipper (wood into clippings) that run on the world clock,
    /// and the wood a fence edit costs or gives back.</summary>
    public static class Materials
    {
        /// <summary>
        /// Written into every materials object by Store; nothing here reads it back.
        /// </summary>
        public const int Version = 1;
        /// <summary>10 × real: the mode the compost can be sped up to.</summary>
        public const long Fast = 10;

        /// <summary>
        /// A missing world, materials object or key, or a value that is not an integer, all read as
        /// 0. Absent and zero are therefore the same to every caller.
        /// </summary>
        public static long Amount(JToken world, string kind) =>
            world?["materials"]?[kind] is JValue v && v.Type == JTokenType.Integer ? (long)v : 0;

        /// <summary>Add (or take) materials in tenths of a unit, capped, never below zero — the other amounts
        /// untouched. Raising a kind to its cap leaves it where it stands (an overfull start is kept).</summary>
        public static void Change(JObject world, string kind, long delta, long cap)
        {
            // A zero delta returns before anything is read or written, so a world without
            // materials stays without one.
            if (delta == 0) return;
            var current = Amount(world, kind);
            // A gain is capped but never lowers an amount that is already over the cap: current
            // 120, cap 100, delta 5 gives max(120, 100) = 120. Current 90, delta 30 gives 100. A
            // cost ignores the cap and is not clamped at zero here.
            var value = delta > 0 ? Math.Max(current, Math.Min(cap, current + delta)) : current + delta;
            // No write when nothing changes, so a gain at or over the cap leaves the world object
            // untouched.
            if (value == current) return;
            // Thrown before Store runs, so an overdraw leaves the world unchanged. For example, 5
            // held and a delta of -10 gives -5 and throws.
            if (value < 0) throw new InvalidOperationException(
                $"A cost of {-delta} tenths of {kind} is more than the {current} the world holds.");
            // Only the three known kinds are written from the new value; for any other kind the
            // rebuilt object keeps its old entry. The compost clock and off time are passed
            // through, and the shorter overload keeps the speed and chipper fields.
            Store(world, kind == "wood" ? value : Amount(world, "wood"),
                kind == "clippings" ? value : Amount(world, "clippings"),
                kind == "fertilizer" ? value : Amount(world, "fertilizer"),
                CompostAt(world), CompostOffMs(world));
        }

        /// <summary>Where the compost has been settled to (ms), if it has.</summary>
        public static long? CompostAt(JToken world) =>
            world?["materials"]?["compostAt"] is JValue v && v.Type == JTokenType.Integer ? (long)v : null;

        /// <summary>Switched on unless an off time is recorded — so a world with no materials at all counts as on.</summary>
        public static bool CompostOn(JToken world) => world?["materials"]?["compostOffMs"] == null;

        /// <summary>The time already run when it was switched off, or null while it is on.</summary>
        public static long? CompostOffMs(JToken world) =>
            world?["materials"]?["compostOffMs"] is JValue v && v.Type == JTokenType.Integer ? (long)v : null;

        /// <summary>Whether the compost is owned — a value of the realm, not of the world.</summary>
        public static bool CompostUnlocked(IReadOnlyDictionary<string, long> values) =>
            values["compost.unlocked"] > 0;

        /// <summary>The mode the bin is running in: <see cref="Fast"/> or 1 — missing means 1.</summary>
        public static long CompostSpeed(JToken world) =>
            world?["materials"]?["compostSpeed"] is JValue v && v.Type == JTokenType.Integer && (long)v == Fast ? Fast : 1;

        /// <summary>The realm's rate at the world's mode: in Fast the same amount is done in a tenth of the time.</summary>
        public static long CompostRate(JToken world, IReadOnlyDictionary<string, long> values) =>
            RateAt(CompostSpeed(world), values);

        /// <summary>
        /// Turns the realm's ms per clipping into the rate for a mode. A rate of 0 means the time
        /// is no limit: BinNow skips its time check, and ChainOf gives that clock no start.
        /// </summary>
        private static long RateAt(long speed, IReadOnlyDictionary<string, long> values)
        {
            var ms = values["compost.msPerClipping"];
            // In Fast the rate is divided by 10, rounded down, but never to less than 1 ms: 25
            // becomes 2, and 5 becomes 1. Zero or negative settings pass through unchanged.
            return speed == Fast && ms > 0 ? Math.Max(1, ms / Fast) : ms;
        }

        /// <summary>
        /// Reads the current speed from the world before overwriting it, so callers that only set
        /// amounts or the compost clock keep the mode.
        /// </summary>
        private static void Store(JObject world, long wood, long clippings, long fertilizer, long? compostAt,
            long? compostOffMs = null) =>
            Store(world, wood, clippings, fertilizer, compostAt, compostOffMs, CompostSpeed(world));

        /// <summary>
        /// Reads the chipper's clock and off time from the world as it stands, so compost-only
        /// writes leave the chipper running or paused as it was.
        /// </summary>
        private static void Store(JObject world, long wood, long clippings, long fertilizer, long? compostAt,
            long? compostOffMs, long speed) =>
            Store(world, wood, clippings, fertilizer, compostAt, compostOffMs, speed, ChipperAt(world), ChipperOffMs(world));

        /// <summary>Writes the materials object from known amounts: every other key it came in with survives, the
        /// handled ones are rewritten. All three amounts are written every time (0 included); the speed only when
        /// it is <see cref="Fast"/>.</summary>
        private static void Store(JObject world, long wood, long clippings, long fertilizer, long? compostAt,
            long? compostOffMs, long speed, long? chipperAt, long? chipperOffMs)
        {
            // A fresh object each time: after any Store, all three amounts are present as
            // integers, even when they are 0.
            var materials = new JObject
            {
                ["version"] = Version, ["wood"] = wood, ["clippings"] = clippings, ["fertilizer"] = fertilizer,
            };
            // A null clock or off time leaves its key out, and that absence is meaningful. With no
            // compostOffMs key, CompostOn reads true, so passing null here switches the compost
            // on.
            if (compostAt is { } at) materials["compostAt"] = at;
            if (compostOffMs is { } off) materials["compostOffMs"] = off;
            // Speed 1 is never stored, because CompostSpeed reads a missing key as 1.
            if (speed == Fast) materials["compostSpeed"] = Fast;
            // The presence of chipperAt is what ChipperOn tests, so a null here switches the
            // chipper off.
            if (chipperAt is { } chipAt) materials["chipperAt"] = chipAt;
            if (chipperOffMs is { } chipOff) materials["chipperOffMs"] = chipOff;
            // Unknown keys come along; the handled ones are rewritten above.
            if (world["materials"] is JObject old)
            {
                // The handled keys and the three kinds are skipped, so the stale values in the old
                // object cannot overwrite the ones just written. Every other key is deep-cloned
                // into the new object.
                foreach (var p in old.Properties())
                    if (p.Name != "version" && p.Name != "compostAt" && p.Name != "compostOffMs" &&
                        p.Name != "compostSpeed" && p.Name != "chipperAt" && p.Name != "chipperOffMs" &&
                        Array.IndexOf(Kinds, p.Name) < 0)
                        materials[p.Name] = p.Value.DeepClone();
            }
            // The whole object is replaced, so a JToken a caller took from the old materials
            // object no longer reflects the world.
            world["materials"] = materials;
        }

        /// <summary>What the bin comes to at <paramref name="t"/>, read only: the clippings, the fertilizer and the
        /// number of makes — through the whole chain while the chipper is on, the bin alone otherwise.</summary>
        public static (long clippings, long fertilizer, long makes) CompostNow(
            JToken world, long t, IReadOnlyDictionary<string, long> values)
        {
            // With the chipper on, the chain result is used; Now itself falls back to the bin
            // alone when the chipper is not owned.
            if (ChipperOn(world))
            {
                // Drops the wood and the chip count, keeping only the bin's figures.
                var (_, clippings, fertilizer, makes, _) = Now(world, t, values);
                return (clippings, fertilizer, makes);
            }
            return BinNow(world, t, values);
        }

        /// <summary>The bin alone, read only — the stored figures when it is off or not owned; otherwise whole
        /// clippings turned into fertilizer as far as the elapsed time, the clippings and the fertilizer cap allow.</summary>
        private static (long clippings, long fertilizer, long makes) BinNow(JToken world, long t,
            IReadOnlyDictionary<string, long> values)
        {
            // These stored figures are the starting point; makes are subtracted from or added to
            // them below.
            var clippings = Amount(world, "clippings");
            var fertilizer = Amount(world, "fertilizer");
            // Nothing accrues while the bin is off or not owned: the stored figures are returned
            // with zero makes.
            if (!CompostOn(world) || !CompostUnlocked(values)) return (clippings, fertilizer, 0);
            var rate = CompostRate(world, values);
            var gain = values["compost.fertilizerPerClippingTenths"];
            // Only whole clippings are turned: 37 tenths allows at most 3 makes.
            var makes = clippings / Fast; // clippings stands in tenths; whole ones get turned
            // With a rate of 0 or less, elapsed time is no limit, and every whole clipping can
            // turn at once, within the fertilizer cap.
            if (rate > 0)
            {
                var at = CompostAt(world);
                // Without a clock the time limit is 0 makes. Negative elapsed time also counts as
                // 0. Example: clock 1000, t 4500, rate 1000 gives 3 makes.
                makes = Math.Min(makes, at is { } from ? Math.Max(0, t - from) / rate : 0);
            }
            // Room under the fertilizer cap limits the makes: cap 100, fertilizer 85, gain 10
            // allows 1. Fertilizer already over the cap allows 0. A gain of 0 sets no cap limit,
            // and such makes add nothing.
            if (gain > 0) makes = Math.Min(makes, Math.Max(0, values["fertilizer.capTenths"] - fertilizer) / gain);
            // Each make takes one whole clipping (10 tenths) and adds the gain.
            return (clippings - Fast * makes, fertilizer + makes * gain, makes);
        }

        /// <summary>Realises the compost up to <paramref name="t"/> into the stored amounts and moves its clock on:
        /// past the makes paid while it can still run, otherwise to <paramref name="t"/>. Does nothing without
        /// materials or while the compost is off.</summary>
        public static void SettleCompost(JObject world, long t, IReadOnlyDictionary<string, long> values)
        {
            // Without a materials object, or with the bin off, nothing is written; an off bin
            // keeps its saved off time untouched.
            if (!(world["materials"] is JObject) || !CompostOn(world)) return;
            var (clippings, fertilizer, makes) = BinNow(world, t, values);
            var rate = CompostRate(world, values);
            var gain = values["compost.fertilizerPerClippingTenths"];
            var at = CompostAt(world);
            // This checks whether the bin could still make another after these makes. If so, the
            // clock moves on by exactly makes × rate, so partial time carries over: clock 1000,
            // rate 1000, t 4500, 3 makes gives a new clock of 4000, with 500 ms already run.
            var running = CompostUnlocked(values) && rate > 0 && at != null && clippings >= Fast &&
                          (gain == 0 || values["fertilizer.capTenths"] - fertilizer >= gain);
            // Otherwise the clock jumps to t, never backwards, so idle time (no whole clipping,
            // cap full, not owned, or untimed) is not later counted as progress. Only compost
            // fields change; Store keeps the chipper's.
            Store(world, Amount(world, "wood"), clippings, fertilizer,
                running ? at.Value + makes * rate : Math.Max(t, at ?? t));
        }

        /// <summary>Switches the compost on or off, settling what has accrued first. Switching off keeps the time
        /// already run towards the next make; switching on restarts the clock so that time counts again.</summary>
        public static void SetCompost(JObject world, long t, IReadOnlyDictionary<string, long> values, bool on)
        {
            // Asking for the state the compost is already in does nothing, not even a settle.
            if (CompostOn(world) == on) return;
            if (on)
            {
                // The chain is settled with the bin still off, so the chipper's output up to t is
                // counted without any makes.
                if (ChipperOn(world)) SettleMaterials(world, t, values);
                // The clock restarts at t minus the saved run time, so that time counts again: 300
                // ms saved at t 5000 gives a clock of 4700. The omitted off time is null, which
                // marks the compost on.
                Store(world, Amount(world, "wood"), Amount(world, "clippings"), Amount(world, "fertilizer"),
                    t - CompostOffMs(world)!.Value);
                return;
            }
            if (!(world["materials"] is JObject))
            {
                // Creates the materials object with zero amounts, no clock and an off time of 0.
                Store(world, 0, 0, 0, null, 0); // no materials yet — just the switch
                return;
            }
            // The settle happens while the bin is still on, so makes accrued up to t are kept.
            SettleMaterials(world, t, values);
            var clippings = Amount(world, "clippings");
            var fertilizer = Amount(world, "fertilizer");
            var rate = CompostRate(world, values);
            var gain = values["compost.fertilizerPerClippingTenths"];
            // This uses the same can-it-continue test as SettleCompost, without the ownership
            // check. If the bin could go on, the time since its clock (already less than one
            // period after the settle) is saved; otherwise 0 is saved.
            var running = rate > 0 && clippings >= Fast && (gain == 0 || values["fertilizer.capTenths"] - fertilizer >= gain);
            // The compost clock is removed (null), and the saved off time is what marks the bin
            // off.
            Store(world, Amount(world, "wood"), clippings, fertilizer, null, running ? Math.Max(0L, t - CompostAt(world)!.Value) : 0L);
        }

        /// <summary>Changes the compost's speed — settling first, then scaling the time already run towards the
        /// next make (and the chipper's) to the new rate. Without materials it only records the mode.</summary>
        public static void SetCompostSpeed(JObject world, long t, IReadOnlyDictionary<string, long> values, long speed)
        {
            // Any speed other than Fast is treated as 1.
            var want = speed == Fast ? Fast : 1;
            if (CompostSpeed(world) == want) return;
            if (!(world["materials"] is JObject))
            {
                // Zero amounts and no clock: the compost reads as on but makes nothing until a
                // clock is written, for example by ChangeCompost or SettleCompost.
                Store(world, 0, 0, 0, null, null, want); // nothing running — just the mode the next switch-on runs at
                return;
            }
            // Settled at the old rate, so time already elapsed is counted at the old speed before
            // the rates change.
            SettleMaterials(world, t, values);
            var before = CompostRate(world, values);
            var after = RateAt(want, values);
            // Rescales the partial time toward the next make in proportion, capped at one old
            // period. For example, going from 1000 to 100 ms with 400 ms run gives 40. A zero old
            // rate leaves the time unchanged.
            long Scale(long ms) => before > 0 ? Math.Min(ms, before) * after / before : ms;
            var on = CompostOn(world);
            var at = CompostAt(world);
            var offMs = CompostOffMs(world);
            var chip = ChipperAt(world);
            var chipOff = ChipperOffMs(world);
            // Moves the clock back from t by the scaled partial time. A clock that lies after t is
            // left where it is.
            if (on && at != null && at <= t) at = t - Scale(t - at.Value);
            // The chipper has something to rescale only if it is running (chip) or paused with a
            // saved wait (chipOff).
            if (chip != null || chipOff != null)
            {
                var chipBefore = ChipperRate(world, values);
                var chipAfter = ChipperRateAt(want, values);
                long ChipScale(long ms) => chipBefore > 0 ? Math.Min(ms, chipBefore) * chipAfter / chipBefore : ms;
                if (chip is { } from && from <= t) chip = t - ChipScale(t - from);
                // The saved chipper wait is scaled the same way. A result of 0 drops the key,
                // matching how SetChipper stores a pause with nothing pending.
                chipOff = chipOff is { } wait ? ChipScale(wait) is var w && w > 0 ? w : null : null;
            }
            // While on, the off time is passed as null, which keeps the bin on; while off, the
            // saved run time is scaled to the new rate.
            Store(world, Amount(world, "wood"), Amount(world, "clippings"), Amount(world, "fertilizer"),
                at, on ? null : Scale(offMs!.Value), want, chip, chipOff);
        }

        /// <summary>Adds (or takes) clippings or fertilizer as in <see cref="Change"/>, settling the running chain
        /// first; a world without materials starts its compost clock at <paramref name="t"/>.</summary>
        public static void ChangeCompost(JObject world, long t, IReadOnlyDictionary<string, long> values, string kind,
            long delta, long cap)
        {
            if (delta == 0) return;
            // Settling first means the change applies to the amounts as of t, and the clocks
            // restart from there. Without materials, a zero-amount object is created with the
            // compost clock at t, so the bin times from this change.
            if (world["materials"] is JObject) SettleMaterials(world, t, values);
            else Store(world, 0, 0, 0, t);
            // Capping and the overdraw check happen in Change. If it throws, the settle above has
            // already been written.
            Change(world, kind, delta, cap);
        }

        /// <summary>Switches the chipper on or off, settling the chain first. Off keeps the time already run
        /// towards the next chip; on restarts its clock so that time counts again.</summary>
        public static void SetChipper(JObject world, long t, IReadOnlyDictionary<string, long> values, bool on)
        {
            // No change is requested, so nothing is settled.
            if (ChipperOn(world) == on) return;
            if (on)
            {
                if (!(world["materials"] is JObject))
                {
                    // No materials yet: both clocks start at t, with zero amounts.
                    Store(world, 0, 0, 0, t, null, CompostSpeed(world), t, null);
                    return;
                }
                // The time already run toward the next chip when the chipper was paused, or 0.
                var wait = ChipperOffMs(world) ?? 0;
                // With the chipper still off, only the bin has been running, so only the compost
                // is settled to t.
                SettleCompost(world, t, values);
                // The chipper clock restarts at t minus the saved wait: a wait of 250 at t 9000
                // gives 8750. Its off time is cleared.
                Store(world, Amount(world, "wood"), Amount(world, "clippings"), Amount(world, "fertilizer"),
                    CompostAt(world), CompostOffMs(world), CompostSpeed(world), t - wait, null);
                return;
            }
            // The whole chain is settled while the chipper is still on, so chips up to t are
            // counted.
            SettleMaterials(world, t, values);
            // The settled chipper clock may lie after t when the next chip is still waiting on the
            // chain, so the pending time is floored at 0.
            var pending = Math.Max(0L, t - ChipperAt(world)!.Value);
            // Removing chipperAt switches the chipper off. A pending time of 0 is stored as no
            // key.
            Store(world, Amount(world, "wood"), Amount(world, "clippings"), Amount(world, "fertilizer"),
                CompostAt(world), CompostOffMs(world), CompostSpeed(world), null, pending > 0 ? pending : null);
        }

    // ----- the chipper -----

    /// <summary>Whether the chipper is on: its clock is recorded.</summary>
    public static bool ChipperOn(JToken world) => world?["materials"]?["chipperAt"] != null;

    /// <summary>Owned — the same rule as <see cref="CompostUnlocked"/>.</summary>
    public static bool ChipperUnlocked(IReadOnlyDictionary<string, long> values) =>
        values["chipper.unlocked"] > 0;

    /// <summary>Where the chipper has been settled to (ms), if it has; the twin of <see cref="CompostAt"/>.</summary>
    public static long? ChipperAt(JToken world) =>
        world?["materials"]?["chipperAt"] is JValue v && v.Type == JTokenType.Integer ? (long)v : null;

    /// <summary>The time already run when it was switched off, or null; the twin of
    /// <see cref="CompostOffMs"/>.</summary>
    public static long? ChipperOffMs(JToken world) =>
        world?["materials"]?["chipperOffMs"] is JValue v && v.Type == JTokenType.Integer ? (long)v : null;

    /// <summary>The chipper's rate at the compost's mode.</summary>
    public static long ChipperRate(JToken world, IReadOnlyDictionary<string, long> values) =>
        ChipperRateAt(CompostSpeed(world), values);

    /// <summary>The chipper's rate at the mode <paramref name="speed"/> means.</summary>
    private static long ChipperRateAt(long speed, IReadOnlyDictionary<string, long> values)
    {
        // The chipper's setting, converted exactly as RateAt converts the bin's.
        var ms = values["chipper.msPerClipping"];
        return speed == Fast && ms > 0 ? Math.Max(1, ms / Fast) : ms;
    }

    /// <summary>The chain's rates, inputs and limits: a chip costs wood and adds a whole clipping, a make turns
    /// a whole clipping into fertilizer.</summary>
    private struct Chain
    {
        /// <summary>The rates: ms per chip and per make.</summary>
        public long Ra, Rb;
        /// <summary>Wood per chip, and the fertilizer gain per make.</summary>
        public long Per, Gain;
        /// <summary>Whole clippings held, room left under the clippings cap, and their sum.</summary>
        public long C, M, U;
        /// <summary>The most chips and the most makes the chain can reach.</summary>
        public long Chips, Makes;
        /// <summary>Each clock's start, or null while it cannot run.</summary>
        public long? AFrom, BFrom;
    }

    /// <summary>
    /// Takes a snapshot of the chain at the stored amounts. From here on, clippings are counted in
    /// whole units, and chips and makes are counted from the clocks' start times.
    /// </summary>
    private static Chain ChainOf(JToken world, IReadOnlyDictionary<string, long> values)
    {
        var wood = Amount(world, "wood");
        var clippings = Amount(world, "clippings");
        var fertilizer = Amount(world, "fertilizer");
        // Ra is the chipper's rate and Rb the bin's, both at the current mode.
        var ch = new Chain{ Ra = ChipperRate(world, values), Rb = CompostRate(world, values),
            Per = values["chipper.woodPerClippingTenths"], Gain = values["compost.fertilizerPerClippingTenths"] };
        var clipCap = values["clippings.capTenths"];
        var fertCap = values["fertilizer.capTenths"];
        ch.C = clippings / Fast; // clippings stands in tenths; whole ones are chipped and made
        // M is the whole-clipping room left under the cap, rounded down: cap 100 and 73 held gives
        // 2. An overfull store is negative and rounded up: 123 held gives -3.
        ch.M = clipCap >= clippings
            ? (clipCap - clippings) / Fast
            : -((clippings - clipCap + Fast - 1) / Fast); // ceil: an overfull store counts as a whole clipping over
        // U adds the whole clippings held to the room left: 7 held and 2 room gives 9.
        ch.U = ch.C + ch.M;
        // The bin takes part only while it is on and owned, and, if it is timed, only once it has
        // a clock.
        var compostOpen = CompostOn(world) && CompostUnlocked(values) && (ch.Rb == 0 || CompostAt(world) != null);
        // The chips the wood can pay for: 55 wood at 20 per chip gives 2. A cost of 0 or less
        // gives 0 chips.
        var wood0 = ch.Per > 0 ? wood / ch.Per : 0;
        // The makes the fertilizer cap allows. With no gain there is no cap, so every clipping
        // held or chippable can be made.
        var chips0 = ch.Gain > 0 ? Math.Max(0, fertCap - fertilizer) / ch.Gain : ch.C + wood0;
        // Example: 5 chips payable, room 2, cap allowing 1 make. With the bin closed this gives
        // min(5, 2) = 2 chips; with it open it gives min(5, 3) = 3.
        ch.Chips = !compostOpen ? Math.Min(wood0, Math.Max(0, ch.M)) // nothing leaves the store: chips fill the room left
            : ch.U >= 1 ? Math.Max(0, Math.Min(wood0, ch.M + chips0)) // the bin drains the store: room plus what it can make
            : 0; // no room at all — nothing happens
        // Makes are limited by the cap and by the clippings held plus those chipped.
        ch.Makes = compostOpen ? Math.Min(chips0, ch.C + ch.Chips) : 0;
        // An untimed or idle clock gets no start. Take then ignores it, so it never delays a chip
        // or a make.
        ch.AFrom = ch.Ra > 0 ? ChipperAt(world) : null;
        ch.BFrom = compostOpen && ch.Rb > 0 ? CompostAt(world) : null;
        return ch;
    }

    /// <summary>Folds one candidate moment — <paramref name="na"/> chips and <paramref name="nb"/> makes after
    /// <paramref name="from"/> — into <paramref name="best"/>, keeping the latest.</summary>
    private static void Take(in Chain ch, ref long? best, long? from, long na, long nb)
    {
        // Each candidate counts chip periods and make periods from one clock's start; the latest
        // candidate wins, because the event can come no earlier than any of them.
        if (from is not { } f) return; // the clock never started: no candidate from it
        var at = f + na * ch.Ra + nb * ch.Rb;
        if (best is not { } b || at > b) best = at;
    }

    /// <summary>The moment the <paramref name="j"/>'th chip is made: the latest of the candidates from the
    /// chipper running alone and from the store filling up and waiting on the bin.</summary>
    private static long? ChipAt(in Chain ch, long j)
    {
        // The first candidate is the chipper running unhindered: AFrom + j × Ra. With AFrom 0 and
        // Ra 100, the third chip is at 300.
        long? best = null;
        Take(in ch, ref best, ch.AFrom, j, 0);
        // With no whole-clipping space in the store, only the chipper's own pace counts. This
        // return also keeps U out of the divisions below.
        if (ch.U < 1) return best;
        if (j - 1 >= ch.U)
        {
            // k is the number of full store loads before chip j. The candidate time is linear in a
            // and h, so trying the corners a ∈ {1, k} and h ∈ {0, j−1−a·U} gives the latest over
            // the whole range between them.
            var k = (j - 1) / ch.U;
            for (int reg = 0; reg < 2; reg++)
            {
                var a = reg == 0 ? 1 : k;
                for (int hand = 0; hand < 2; hand++)
                {
                    var h = hand == 0 ? 0 : j - 1 - a * ch.U;
                    Take(in ch, ref best, ch.AFrom, j - a * ch.U - h + a, a + h);
                }
            }
        }
        // The number of makes before the bin frees a slot: 1 when the store is not over its cap,
        // and more when overfull (M = -3 gives 4).
        var firstMake = Math.Max(1, 1 - ch.M);
        // Chip j comes after the store would be full, so it can wait on the bin. These candidates
        // count from the bin's clock, again trying the corner values of cycles and b.
        if (j + ch.C - firstMake >= ch.U)
        {
            var m = (j + ch.C - firstMake) / ch.U;
            for (int reg = 0; reg < 2; reg++)
            {
                var cycles = reg == 0 ? 1 : m;
                for (int hand = 0; hand < 2; hand++)
                {
                    var b = hand == 0 ? firstMake : j + ch.C - cycles * ch.U;
                    Take(in ch, ref best, ch.BFrom, j + ch.C - cycles * ch.U - b + cycles, b + cycles - 1);
                }
            }
        }
        return best;
    }

    /// <summary>The moment the <paramref name="k"/>'th make is done, the twin of <see cref="ChipAt"/>: from the
    /// bin running alone, and from the bin waiting on the chipper's clippings.</summary>
    private static long? MakeAt(in Chain ch, long k)
    {
        long? best = null;
        // The first candidate is the bin running unhindered: BFrom + k × Rb.
        Take(in ch, ref best, ch.BFrom, 0, k);
        // No store space: only the bin's own pace counts. This also keeps U out of the divisions
        // below.
        if (ch.U < 1) return best;
        var firstMake = Math.Max(1, 1 - ch.M);
        // Candidates where the bin's pace is limited by store loads, counted from its own clock
        // and tried at the corner values, as in ChipAt.
        if (k - firstMake >= ch.U)
        {
            var m = (k - firstMake) / ch.U;
            for (int reg = 0; reg < 2; reg++)
            {
                var cycles = reg == 0 ? 1 : m;
                for (int hand = 0; hand < 2; hand++)
                {
                    var b = hand == 0 ? firstMake : k - cycles * ch.U;
                    Take(in ch, ref best, ch.BFrom, k - cycles * ch.U - b + cycles, b + cycles);
                }
            }
        }
        // Make k needs more clippings than are held, so it waits on a chip. These candidates count
        // from the chipper's clock, and each includes one make period after the chip.
        if (k - ch.C >= 1)
        {
            var j = (k - ch.C - 1) / ch.U;
            for (int reg = 0; reg < 2; reg++)
            {
                var a = reg == 0 ? 0 : j;
                for (int hand = 0; hand < 2; hand++)
                {
                    var h = hand == 0 ? 0 : k - ch.C - 1 - a * ch.U;
                    Take(in ch, ref best, ch.AFrom, k - ch.C - a * ch.U - h + a, h + a + 1);
                }
            }
        }
        return best;
    }

    /// <summary>How many chips (or makes) of at most <paramref name="n"/> are done by <paramref name="t"/>,
    /// binary searched.</summary>
    private static long DoneBy(in Chain ch, long n, long t, bool chips)
    {
        // The search relies on the candidate times growing with the count. A null time, where no
        // clock constrains the count, is counted as done.
        var lo = 0L; // every count up to lo is known to be done by t
        var hi = n; // every count above hi is known not to be
        while (lo < hi)
        {
            // Example: n 5, events at 100 to 500 ms, t 250. The steps are mid 3 (too late, hi
            // becomes 2), mid 1 (lo becomes 1), mid 2 (lo becomes 2), and the search returns 2.
            var mid = lo + (hi - lo + 1) / 2; // the midpoint, rounded up: the loop always shrinks the interval
            var first = chips ? ChipAt(in ch, mid) : MakeAt(in ch, mid);
            if (first is { } at && at > t) hi = mid - 1; // not done yet — so no count above this one either
            else lo = mid;
        }
        return lo;
    }

    /// <summary>The three amounts at <paramref name="t"/>, with the makes and chips done, read only: the bin
    /// alone while the chipper is off or not owned, the whole chain otherwise.</summary>
    public static (long wood, long clippings, long fertilizer, long makes, long chips) Now(
        JToken world, long t, IReadOnlyDictionary<string, long> values)
    {
        // With the chipper off or not owned, the wood never moves and no chips are counted.
        if (!ChipperOn(world) || !ChipperUnlocked(values))
        {
            var (clippings, fertilizer, made) = BinNow(world, t, values);
            return (Amount(world, "wood"), clippings, fertilizer, made, 0);
        }
        var ch = ChainOf(world, values);
        // Chips and makes are searched separately, each up to the most the chain can reach.
        var chips = DoneBy(in ch, ch.Chips, t, true);
        var makes = DoneBy(in ch, ch.Makes, t, false);
        // Example: 2 chips at 20 wood each, 1 make with a gain of 5. Wood drops by 40, clippings
        // rise by 10 (one net whole clipping), and fertilizer rises by 5.
        return (Amount(world, "wood") - chips * ch.Per, Amount(world, "clippings") + Fast * (chips - makes),
            Amount(world, "fertilizer") + makes * ch.Gain, makes, chips);
    }

    /// <summary>Just the wood at <paramref name="t"/>: the stored figure while the chipper is off.</summary>
    public static long WoodNow(JToken world, long t, IReadOnlyDictionary<string, long> values) =>
        !ChipperOn(world) ? Amount(world, "wood") : Now(world, t, values).wood;

    /// <summary>The later of two moments, either being absent.</summary>
    private static long? Later(long? a, long? b) => a is { } x ? b is { } y ? Math.Max(x, y) : a : b;

    /// <summary>The clocks to restart from after <paramref name="t"/>: the moment the last chip and the last
    /// make done by then became ready, kept only when it lies after <paramref name="t"/>.</summary>
    public static (long? chip, long? make) Running(JToken world, long t, IReadOnlyDictionary<string, long> values)
    {
        // Without the chain in play there is no restart moment to give.
        if (!ChipperOn(world) || !ChipperUnlocked(values)) return (null, null);
        var ch = ChainOf(world, values);
        var chips = DoneBy(in ch, ch.Chips, t, true);
        var makes = DoneBy(in ch, ch.Makes, t, false);
        // Once the chips can continue, the next chip's clock restarts from the later of two
        // moments. One is the last chip's moment, or the chipper's start if there was none. The
        // other is the make that frees room for chip chips+1, if any make is needed.
        var onChip = chips >= ch.Chips ? null
            : Later(chips == 0 ? ch.AFrom : ChipAt(in ch, chips),
                chips + 1 - ch.M < 1 ? null : MakeAt(in ch, chips + 1 - ch.M));
        // Likewise for makes: the later of the last make's moment (or the bin's start) and the
        // chip that supplies clipping number makes+1, if the held clippings do not cover it.
        var onMake = makes >= ch.Makes ? null
            : Later(makes == 0 ? ch.BFrom : MakeAt(in ch, makes),
                makes + 1 - ch.C < 1 ? null : ChipAt(in ch, makes + 1 - ch.C));
        // A moment at or before t is dropped; SettleMaterials then falls back on t.
        return (onChip is { } c && c > t ? c : null, onMake is { } m && m > t ? m : null);
    }

    /// <summary>Realises the whole chain up to <paramref name="t"/> into the stored amounts and moves both
    /// clocks on. With the chipper off only the compost settles; with it on but not owned the compost settles
    /// and the chipper's clock is moved to <paramref name="t"/> at the earliest.</summary>
    public static void SettleMaterials(JObject world, long t, IReadOnlyDictionary<string, long> values)
    {
        // With the chipper off, the bin alone has run.
        if (!ChipperOn(world)) { SettleCompost(world, t, values); return; }
        if (!ChipperUnlocked(values))
        {
            // The chipper's clock is read first and raised to t at the earliest below, so time it
            // spent unowned does not later count as chipping.
            var restart = ChipperAt(world)!.Value;
            SettleCompost(world, t, values);
            Store(world, Amount(world, "wood"), Amount(world, "clippings"), Amount(world, "fertilizer"),
                CompostAt(world), CompostOffMs(world), CompostSpeed(world), Math.Max(t, restart), ChipperOffMs(world));
            return;
        }
        // The amounts at t from the chain, read before anything is written.
        var (wood, clippings, fertilizer, _, _) = Now(world, t, values);
        var (onChip, onMake) = Running(world, t, values);
        // Falls back on t, or on a stored clock that already lies later.
        var chipFrom = onChip ?? Math.Max(t, ChipperAt(world)!.Value);
        // The compost clock is written only while the bin is on. While it is off, the clock stays
        // absent and the saved off time is kept.
        Store(world, wood, clippings, fertilizer,
            CompostOn(world) ? onMake ?? Math.Max(t, CompostAt(world) ?? t) : null,
            CompostOffMs(world), CompostSpeed(world), chipFrom, ChipperOffMs(world));
    }

    // ----- wood -----

    /// <summary>Adds (or takes) wood, as in <see cref="Change"/> — but while the chipper runs, the chain is
    /// settled first, so the change counts from the settled amount.</summary>
    public static void ChangeWood(JObject world, long t, IReadOnlyDictionary<string, long> values, long delta, long cap)
    {
        if (delta == 0) return;
        // Only a running chipper spends wood, so only then is there output to settle before the
        // change.
        if (ChipperOn(world)) SettleMaterials(world, t, values);
        Change(world, "wood", delta, cap);
    }

        /// <summary>The clippings clearing these plants gives: ground-cover plants count one slot, wild patches
        /// their recorded slots.</summary>
        public static long RazeClippings(IEnumerable<JObject> plants, SpeciesCatalog catalog,
            IReadOnlyDictionary<string, long> values)
        {
            // A zero rate per slot gives nothing without looking at the plants.
            var perSlot = values["grass.clippingsTenths"];
            if (perSlot == 0) return 0;
            var slots = 0L;
            foreach (var plant in plants)
            {
                // Wild patches give their recorded slots (0 if none). Other plants give 1 slot
                // only when the catalog finds a ground-cover species; with no catalog they give 0.
                if ((bool?)plant["wild"] == true) slots += ((long?)plant["slots"]).GetValueOrDefault();
                else slots += catalog?.Get((string)plant["species"]) is { isGroundCover: true } ? 1 : 0;
            }
            // For example, 3 slots at 5 tenths each gives 15 tenths, or 1.5 clippings.
            return slots * perSlot;
        }

        /// <summary>Tenths written as a decimal: 25 reads "2.5".</summary>
        public static string Tenths(long tenths) =>
            tenths >= 0 ? $"{tenths / Fast}.{tenths % Fast}" : "-" + Tenths(-tenths);

        /// <summary>A plant's height in centimetres: the species' mature height times its scale (1 for a
        /// pre-existing plant), 0 when either is missing.</summary>
        public static long WoodHeightCm(JObject plant, SpeciesCatalog.Entry entry)
        {
            // A pre-existing plant always uses scale 1. Otherwise proportionalScale is used, then
            // heightFactor, then 1.
            var scale = (bool?)plant["preExisting"] == true
                ? 1d
                : (double?)plant["proportionalScale"] ?? (double?)plant["heightFactor"] ?? 1d;
            var mature = entry != null ? entry.matureHeightMeters : 0d;
            // The ! (x > 0) tests also reject NaN. A missing entry, a non-positive value or an
            // infinite product gives 0.
            if (!(mature > 0) || !(scale > 0) || double.IsInfinity(mature * scale)) return 0;
            // Metres to centimetres, rounded down and capped at 1e9: 2.5 m at scale 1.2 gives 300
            // cm.
            return (long)Math.Min(1e9, Math.Floor(mature * scale * 100));
        }

        /// <summary>The wood a plant at <paramref name="stage"/> gives, scaled by its height against the
        /// reference height within the configured bounds.</summary>
        public static long WoodTenths(int stage, long heightCm, IReadOnlyDictionary<string, long> values)
        {
            // Only stages 3 to 5 give wood; every other stage gives 0.
            var full = stage switch
            {
                3 => values["wood.stage3Tenths"],
                4 => values["wood.stage4Tenths"],
                5 => values["wood.stage5Tenths"],
                _ => 0L,
            };
            if (full == 0) return 0;
            // The ratio is in basis points, clamped to the configured bounds: 300 cm against a
            // reference of 200 cm is 15000, which becomes 12000 if that is the maximum.
            // wood.refHeightCm must be non-zero here.
            var ratioBp = Math.Min(values["wood.heightRatioMaxBp"],
                Math.Max(values["wood.heightRatioMinBp"], heightCm * 10000 / values["wood.refHeightCm"]));
            // 40 tenths at 12000 basis points gives 48.
            return full * ratioBp / 10000;
        }

        /// <summary>The wood clearing these plants gives: dead ones as they fall, living ones by stage and height;
        /// wild patches and ground cover give none.</summary>
        public static long RazeWood(IEnumerable<JObject> plants, SpeciesCatalog catalog,
            IReadOnlyDictionary<string, long> values, long step, string siteId)
        {
            var total = 0L;
            foreach (var plant in plants)
            {
                // Wild patches give clippings, not wood.
                if ((bool?)plant["wild"] == true) continue;
                // Species the catalog does not know, and ground cover, give no wood.
                var entry = catalog?.Get((string)plant["species"]);
                if (entry == null || entry.isGroundCover) continue;
                // Dead plants are valued by FallenTrees.Raze (its first item); living ones by the
                // stage at this step and their height.
                total += FallenTrees.IsDead(plant)
                    ? FallenTrees.Raze(plant, entry, values, siteId, step).Item1
                    : WoodTenths(SoilValue.StageAt(plant, step), WoodHeightCm(plant, entry), values);
            }
            return total;
        }

        /// <summary>The green waste clearing the dead plants among these gives.</summary>
        public static long RazeGreenWaste(IEnumerable<JObject> plants, SpeciesCatalog catalog,
            IReadOnlyDictionary<string, long> values, long step, string siteId)
        {
            var total = 0L;
            foreach (var plant in plants)
            {
                // Only dead plants give green waste. Wild is not checked here; unknown species and
                // ground cover give none.
                if (!FallenTrees.IsDead(plant)) continue;
                var entry = catalog?.Get((string)plant["species"]);
                if (entry != null && !entry.isGroundCover)
                    total += FallenTrees.Raze(plant, entry, values, siteId, step).Item2;
            }
            return total;
        }

        /// <summary>Whether clearing a grown plant gives any wood at all.</summary>
        public static bool RazeGivesWood(IReadOnlyDictionary<string, long> values) =>
            values["wood.stage3Tenths"] != 0 || values["wood.stage4Tenths"] != 0 || values["wood.stage5Tenths"] != 0;

        /// <summary>
        /// A missing or non-array list yields no strings.
        /// </summary>
        private static IEnumerable<string> Strings(JToken list) =>
            (list as JArray)?.Select(t => (string)t) ?? Enumerable.Empty<string>();

        /// <summary>
        /// Only object entries are read, and their "key" value is taken.
        /// </summary>
        private static List<string> BrokenKeys(JToken list) =>
            ((list as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Select(b => (string)b["key"] ?? "").ToList();

        /// <summary>The fences as they stood <i>before</i> the player's edit is applied.</summary>
        public sealed class Fences
        {
            /// <summary>
            /// Only the post count is kept, and Settle compares it with the count after the edit.
            /// </summary>
            public int Posts;
            /// <summary>
            /// These are the world's own arrays, not copies. Settle sees a difference only if the
            /// edit puts new arrays in place rather than editing these.
            /// </summary>
            public JArray Segments, Broken;
        }

        /// <summary>Reads the fences about to be edited, for <see cref="Settle"/> to diff afterwards.
        /// A missing list counts as none.</summary>
        public static Fences Before(JObject world) => new Fences
        {
            Posts = (world["fencePosts"] as JArray)?.Count ?? 0,
            Segments = world["fenceSegments"] as JArray,
            Broken = world["brokenFenceSegments"] as JArray,
        };

        /// <summary>Settles a fence edit after it has been applied to <paramref name="world"/>: each new segment
        /// costs its build wood, each segment taken off refunds (at most the build wood), and each broken piece
        /// cleared refunds at the broken rate. Outside god mode, posts left with no segment or broken piece are
        /// dropped. In god mode with no wood rates, nothing is settled.</summary>
        public static void Settle(JObject world, Fences before, IReadOnlyDictionary<string, long> values, bool god, long t)
        {
            var posts = world["fencePosts"] as JArray;
            var segments = world["fenceSegments"] as JArray;
            var bSegs = before.Segments?.Count ?? 0;
            // The post count, the segment keys and the broken keys are compared. Only when all
            // three match is nothing settled.
            if ((posts?.Count ?? 0) == before.Posts && (segments?.Count ?? 0) == bSegs
                && Strings(segments).SequenceEqual(Strings(before.Segments))
                && BrokenKeys(world["brokenFenceSegments"]).SequenceEqual(BrokenKeys(before.Broken))) return; // nothing moved — no cost, no refund
            var buildWood = values["fence.buildWood"];
            // Wood moves only if at least one fence rate is non-zero.
            var pays = buildWood != 0 || values["fence.refundWood"] != 0 || values["fence.brokenRefundWood"] != 0;
            // In god mode with no rates, even the post clean-up is skipped.
            if (god && !pays) return;
            var segs = new HashSet<string>(Strings(segments), StringComparer.Ordinal);
            // The broken pieces still present after the edit.
            var broken = BrokenKeys(world["brokenFenceSegments"]);
            var kept = new HashSet<string>(broken, StringComparer.Ordinal);
            var added = new List<string>();
            var removed = new HashSet<string>(StringComparer.Ordinal);
            var bought = 0L;
            foreach (var seg in Strings(before.Segments))
            {
                // removed serves as a seen set here, so a key listed twice in the old list is
                // counted once.
                if (!removed.Add(seg)) continue;
                // bought counts old segments still present; they are subtracted from the charge
                // below.
                if (segs.Contains(seg)) bought++;
                else added.Add(seg); // a segment the edit took off — refunded below
            }
            // Old broken pieces that are neither still broken nor rebuilt as a segment were
            // cleared, and each refunds once.
            var fellen = BrokenKeys(before.Broken).Distinct(StringComparer.Ordinal)
                .Where(key => !kept.Contains(key) && !segs.Contains(key)).ToList();
            if (!god)
            {
                // Posts at the ends of what the edit took off go too, unless a segment or broken piece still uses them.
                var postIds = new HashSet<string>(Strings(posts), StringComparer.Ordinal);
                // A segment or broken key is split on '|' into post ids; only ids still in the
                // post list are collected.
                var touched = new HashSet<string>(StringComparer.Ordinal);
                foreach (var seg in added.Concat(fellen))
                    foreach (var id in seg.Split('|'))
                        if (postIds.Contains(id)) touched.Add(id);
                foreach (var seg in segs)
                {
                    // Stops early once every collected post is shown to be in use.
                    if (touched.Count == 0) break;
                    foreach (var id in seg.Split('|')) touched.Remove(id);
                }
                foreach (var key in broken)
                {
                    if (touched.Count == 0) break;
                    foreach (var id in key.Split('|')) touched.Remove(id);
                }
                // The post list is rewritten only when some post is left unused.
                if (touched.Count > 0) world["fencePosts"] = new JArray(Strings(posts).Where(id => !touched.Contains(id)));
            }
            // With no rates, only the post clean-up happens.
            if (!pays) return;
            // The current segments that were not in the old list. For example, old {a, b} and new
            // {b, c, d} give bought 1, left 2 and added [a].
            var left = segs.Count - bought;
            // For that example, with build 30 and refund 20, the delta is 20 − 60 = −40. A net
            // cost larger than the wood held throws in Change; a net refund is capped at
            // wood.capTenths.
            ChangeWood(world, t, values,
                added.Count * Math.Min(values["fence.refundWood"], buildWood)
                + fellen.Count * Math.Min(values["fence.brokenRefundWood"], buildWood)
                - left * buildWood,
                values["wood.capTenths"]);
        }

        /// <summary>How many distinct segments along <paramref name="route"/> are not yet in
        /// <paramref name="segments"/>.</summary>
        public static int NewSegmentCount(IReadOnlyList<string> route, ICollection<string> segments)
        {
            // Keys are gathered in a set, so a segment crossed twice counts once.
            var fresh = new HashSet<string>(StringComparer.Ordinal);
            // A route of fewer than two points has no segments and gives 0.
            for (var i = 1; i < route.Count; i++)
            {
                var key = SiteRules.SegmentKey(route[i - 1], route[i]);
                // For example, route A, B, C with only the A–B key already present gives 1.
                if (!segments.Contains(key)) fresh.Add(key);
            }
            return fresh.Count;
        }

        /// <summary>
        /// The three amount keys, which Store writes itself and so skips when carrying old keys
        /// across.
        /// </summary>
        public static readonly string[] Kinds = { "wood", "clippings", "fertilizer" };
        /// <summary>
        /// The two modes CompostSpeed can return.
        /// </summary>
        public static readonly long[] CompostSpeeds = { 1, Fast };
    }
}
