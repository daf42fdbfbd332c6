/*
 * The keyboard shortcuts of the site, the globe and the interface: each binding names its keys,
 * the contexts it belongs to, how it treats Shift and Command, and what it runs. DispatchKeys runs
 * the first enabled binding of a context whose key went down this frame (or repeats, for a held
 * key on a repeating binding); held bindings carry no Run and are polled by id through IsHeld.
 * Conflicts lists two bindings of one context that a single press would both match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed class ShortcutBinding
    {
        public string Id;
        /// The key as the interface shows it, e.g. "Esc" or "⌘⇧P".
        public string Label;
        public ShortcutContext[] Contexts = Array.Empty<ShortcutContext>();
        public Key[] Keys = Array.Empty<Key>();
        public ShiftUse Shift;
        public bool Command;
        /// Polled by id through ShortcutMap.IsHeld; dispatch leaves it alone.
        public bool Held;
        /// A key held down runs the binding again after a short delay, at a steady rate.
        public bool Repeats;
        public Func<bool> Enabled;
        /// Receives whether Shift is down.
        public Action<bool> Run;

        public bool In(ShortcutContext context) => Contexts != null && Array.IndexOf(Contexts, context) >= 0;
        public bool IsEnabled => Enabled == null || Enabled();

        /// Whether the Shift and Command state now suits this binding.
        public bool ModifiersMatch(bool shift, bool command)
            => command == Command && (Shift == ShiftUse.Either || (Shift == ShiftUse.With) == shift);

        public override string ToString() => $"{Id} ({Label})";
    }

    public sealed class ShortcutMap
    {
        const float RepeatDelay = 0.4f, RepeatEvery = 0.075f;

        readonly List<ShortcutBinding> bindings = new List<ShortcutBinding>();
        readonly Dictionary<string, float> nextRepeat = new Dictionary<string, float>();

        public IReadOnlyList<ShortcutBinding> Bindings => bindings;

        public void Add(ShortcutBinding binding) => bindings.Add(binding);

        public void Add(string id, string label, ShortcutContext[] contexts, Action<bool> run, params Key[] keys)
            => Add(new ShortcutBinding { Id = id, Label = label, Contexts = contexts, Run = run, Keys = keys });

        ShortcutBinding Find(string id, ShortcutContext context)
            => bindings.FirstOrDefault(b => b.Id == id && b.In(context));

        /// The keys of a binding, or none when no binding has that id.
        public Key[] KeysOf(string id) => bindings.FirstOrDefault(b => b.Id == id)?.Keys ?? Array.Empty<Key>();

        /// The label of the binding with this id in the context, or null when it has none there.
        public string Hint(string id, ShortcutContext context) => id == null ? null : Find(id, context)?.Label;

        /// Whether the held binding's key is down now, with the modifiers it asks for.
        public bool IsHeld(string id, ShortcutContext context)
        {
            var binding = Find(id, context);
            if (binding == null || !binding.ModifiersMatch(KeyInput.Shift, KeyInput.Command) || !binding.IsEnabled) return false;
            foreach (var key in binding.Keys) if (KeyInput.Down(key)) return true;
            return false;
        }

        /// Runs the first enabled binding of the context whose key was pressed this frame, or is
        /// repeating, and returns it; null when none ran.
        public ShortcutBinding DispatchKeys(ShortcutContext context)
        {
            bool shift = KeyInput.Shift, command = KeyInput.Command;
            foreach (var binding in bindings)
            {
                if (binding.Held || binding.Run == null || !binding.In(context)) continue;
                if (!Triggered(binding) || !binding.ModifiersMatch(shift, command) || !binding.IsEnabled) continue;
                binding.Run(shift);
                return binding;
            }
            return null;
        }

        bool Triggered(ShortcutBinding binding)
        {
            float now = Time.unscaledTime;
            foreach (var key in binding.Keys)
            {
                if (KeyInput.Pressed(key))
                {
                    if (binding.Repeats) nextRepeat[binding.Id] = now + RepeatDelay;
                    return true;
                }
            }
            if (!binding.Repeats || !nextRepeat.TryGetValue(binding.Id, out float at)) return false;
            if (!binding.Keys.Any(KeyInput.Down)) { nextRepeat.Remove(binding.Id); return false; }
            if (now < at) return false;
            nextRepeat[binding.Id] = now + RepeatEvery;
            return true;
        }

        /// Two bindings of the context that share a key and could both match one press: the same
        /// Command use and Shift uses that overlap. With enabledOnly, disabled bindings are left out.
        public List<(ShortcutBinding a, ShortcutBinding b)> Conflicts(ShortcutContext context, bool enabledOnly)
        {
            var inContext = bindings.Where(b => b.In(context) && (!enabledOnly || b.IsEnabled)).ToList();
            var clashes = new List<(ShortcutBinding a, ShortcutBinding b)>();
            for (int i = 0; i < inContext.Count; i++)
                for (int j = i + 1; j < inContext.Count; j++)
                {
                    ShortcutBinding a = inContext[i], b = inContext[j];
                    if (a.Command != b.Command) continue;
                    if (a.Shift != ShiftUse.Either && b.Shift != ShiftUse.Either && a.Shift != b.Shift) continue;
                    if (a.Keys.Intersect(b.Keys).Any()) clashes.Add((a, b));
                }
            return clashes;
        }

        /// Logs every clash in every context, once, as the map is built.
        public void ReportConflicts()
        {
            foreach (ShortcutContext context in Enum.GetValues(typeof(ShortcutContext)))
                foreach (var (a, b) in Conflicts(context, false))
                    Debug.LogError($"Shortcuts: {a} and {b} share a key in {context}.");
        }
    }
}
