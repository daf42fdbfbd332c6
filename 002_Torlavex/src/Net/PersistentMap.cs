/*
 * Implements a read-only dictionary as a hash array mapped trie. Each Node holds a 32-bit bitmap
 * of occupied slots and a packed array of entries. Each entry is a Leaf, a Collision of leaves
 * sharing one full hash, or a child Node, and every level consumes five more bits of the key's
 * hash. SetItem and Remove copy only the nodes on the path they change, and they return the same
 * map when nothing changes. Nodes are never altered after construction, so earlier maps stay
 * valid, and Count is carried along rather than recounted.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Torlavex.Net;

/// <summary>
/// An immutable dictionary that shares structure with its predecessors, so a revision that changed one
/// entry costs the height of the trie instead of a copy of the whole snapshot.
/// </summary>
public sealed class PersistentMap<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
{
    const int Bits = 5;
    const int Width = 1 << Bits;
    const int Mask = Width - 1;
    /// <summary>
    /// Shifts 0 to 30 in steps of five reach all 32 hash bits, and the last level uses only the top
    /// two.
    /// </summary>
    const int MaxShift = 30;

    static readonly IEqualityComparer<TKey> Comparer = EqualityComparer<TKey>.Default;

    // Sharing an unchanged entry is only claimed for reference types, where identity is what is compared.
    static readonly bool ReferenceValues = !typeof(TValue).IsValueType;

    /// <summary>
    /// For value types this is always false, so setting an equal struct still builds a new map.
    /// </summary>
    static bool SameValue(TValue a, TValue b) => ReferenceValues && ReferenceEquals(a, b);

    /// <summary>
    /// Empty has a null root, which TryGetValue, Set, Remove and GetEnumerator each treat as
    /// holding no entries.
    /// </summary>
    public static readonly PersistentMap<TKey, TValue> Empty = new(null, 0);

    public int Count { get; }
    readonly Node root;

    PersistentMap(Node root, int count)
    {
        this.root = root;
        Count = count;
    }

    sealed class Leaf
    {
        public readonly TKey Key;
        public readonly TValue Value;
        public readonly int Hash;
        public Leaf(TKey key, TValue value, int hash) { Key = key; Value = value; Hash = hash; }
    }

    /// <summary>
    /// Holds two or more leaves whose full hashes are equal but whose keys differ, and is searched
    /// linearly by key.
    /// </summary>
    sealed class Collision
    {
        public readonly int Hash;
        public readonly Leaf[] Leaves;
        public Collision(int hash, Leaf[] leaves) { Hash = hash; Leaves = leaves; }
    }

    /// <summary>
    /// Entries are packed in slot order: slot s is present when bit s of Bitmap is set, and its
    /// entry sits at the index Position gives.
    /// </summary>
    sealed class Node
    {
        public readonly uint Bitmap;
        public readonly object[] Entries;
        public Node(uint bitmap, object[] entries) { Bitmap = bitmap; Entries = entries; }
    }

    /// <summary>
    /// A null key hashes to zero, so null is a usable key.
    /// </summary>
    static int HashOf(TKey key) => key is null ? 0 : Comparer.GetHashCode(key);

    /// <summary>
    /// Example: hash 0x423 gives slot 3 at shift 0 and slot 1 at shift 5.
    /// </summary>
    static int Slot(int hash, int shift) => (int)((uint)hash >> shift & Mask);

    /// <summary>
    /// Counts the occupied slots below this one. Example: bitmap 0b1011 and bit 0b1000 give bit - 1
    /// = 0b0111, and the AND leaves 0b0011, so the entry is at index 2.
    /// </summary>
    static int Position(uint bitmap, uint bit) => BitCount(bitmap & (bit - 1));

    /// <summary>
    /// A branch-free count of the set bits in a 32-bit word.
    /// </summary>
    static int BitCount(uint value)
    {
        value -= (value >> 1) & 0x55555555;
        value = (value & 0x33333333) + ((value >> 2) & 0x33333333);
        return (int)((((value + (value >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24);
    }

    public bool ContainsKey(TKey key) => TryGetValue(key, out _);

    public TValue this[TKey key] => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException();

    public bool TryGetValue(TKey key, out TValue value)
    {
        var hash = HashOf(key);
        var node = root;
        // Descends one level per five hash bits until a slot is empty, a leaf or collision settles
        // the answer, or a child node is followed.
        for (var shift = 0; node is not null; shift += Bits)
        {
            var bit = 1u << Slot(hash, shift);
            if ((node.Bitmap & bit) == 0) break;

            var entry = node.Entries[Position(node.Bitmap, bit)];
            if (entry is Leaf leaf)
            {
                // Comparing the stored hashes first spares most Equals calls on a mismatch.
                if (leaf.Hash == hash && Comparer.Equals(leaf.Key, key))
                {
                    value = leaf.Value;
                    return true;
                }
                break;
            }

            if (entry is Collision collision)
            {
                foreach (var candidate in collision.Leaves)
                {
                    if (Comparer.Equals(candidate.Key, key))
                    {
                        value = candidate.Value;
                        return true;
                    }
                }
                break;
            }

            node = (Node)entry;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Returns a map that differs from this one only under the key given, sharing every node outside the
    /// path to it with this one. Returns this map when the value already stored is the one given.
    /// </summary>
    public PersistentMap<TKey, TValue> SetItem(TKey key, TValue value)
    {
        var added = false;
        // Set sets added only when a new key goes in, so replacing a value leaves Count as it was.
        // Getting root back means nothing changed, and in that case this map itself is returned.
        var result = Set(root, 0, new Leaf(key, value, HashOf(key)), ref added);
        return ReferenceEquals(result, root)
            ? this
            : new PersistentMap<TKey, TValue>(result, added ? Count + 1 : Count);
    }

    static Node Set(Node node, int shift, Leaf leaf, ref bool added)
    {
        var bit = 1u << Slot(leaf.Hash, shift);

        // Reached only for the empty map's null root, because deeper calls always pass an existing
        // child.
        if (node is null)
        {
            added = true;
            return new Node(bit, new object[] { leaf });
        }

        var position = Position(node.Bitmap, bit);
        // For a free slot, the leaf is inserted at its packed index and the later entries shift up
        // by one.
        if ((node.Bitmap & bit) == 0)
        {
            added = true;
            var entries = new object[node.Entries.Length + 1];
            Array.Copy(node.Entries, 0, entries, 0, position);
            entries[position] = leaf;
            Array.Copy(node.Entries, position, entries, position + 1, node.Entries.Length - position);
            return new Node(node.Bitmap | bit, entries);
        }

        var existing = node.Entries[position];
        object next;
        if (existing is Leaf found)
        {
            if (found.Hash == leaf.Hash && Comparer.Equals(found.Key, leaf.Key))
            {
                if (SameValue(found.Value, leaf.Value)) return node;
                next = leaf;
            }
            else
            {
                added = true;
                // Two different keys with the same hash can only share a Collision. Otherwise both
                // move into new nodes one level down until their slots differ.
                next = found.Hash == leaf.Hash
                    ? new Collision(leaf.Hash, new[] { found, leaf })
                    : Merge(found, leaf, shift + Bits);
            }
        }
        else if (existing is Collision conflict)
        {
            if (conflict.Hash == leaf.Hash)
            {
                // With the same hash, the key's leaf is replaced in a copy of the array, or a new
                // leaf is appended.
                var index = Array.FindIndex(conflict.Leaves, candidate => Comparer.Equals(candidate.Key, leaf.Key));
                Leaf[] leaves;
                if (index >= 0)
                {
                    if (SameValue(conflict.Leaves[index].Value, leaf.Value)) return node;
                    leaves = (Leaf[])conflict.Leaves.Clone();
                    leaves[index] = leaf;
                }
                else
                {
                    leaves = new Leaf[conflict.Leaves.Length + 1];
                    Array.Copy(conflict.Leaves, leaves, conflict.Leaves.Length);
                    leaves[leaves.Length - 1] = leaf;
                    added = true;
                }
                next = new Collision(leaf.Hash, leaves);
            }
            else
            {
                added = true;
                // A collision that meets a leaf with another hash is pushed down whole, beside the
                // leaf.
                next = Merge(conflict, conflict.Hash, leaf, shift + Bits);
            }
        }
        else
        {
            var subnode = (Node)existing;
            var changed = Set(subnode, shift + Bits, leaf, ref added);
            // An unchanged child means an unchanged node, and this propagates up so that SetItem
            // can return this map.
            if (ReferenceEquals(changed, subnode)) return node;
            next = changed;
        }

        // Only this node's entry array is cloned, so the siblings stay shared with the old map.
        var rewritten = (object[])node.Entries.Clone();
        rewritten[position] = next;
        return new Node(node.Bitmap, rewritten);
    }

    static object Merge(Leaf a, Leaf b, int shift) => Merge(a, a.Hash, b, shift);

    static object Merge(object a, int hashA, Leaf b, int shift)
    {
        // Merge is reached only with differing hashes, and those part at some slot by shift 30, so
        // the recursion ends before this level.
        if (shift > MaxShift) return new Collision(b.Hash, new[] { (Leaf)a, b });
        var bitA = 1u << Slot(hashA, shift);
        var bitB = 1u << Slot(b.Hash, shift);
        // Equal slots add a one-entry node and recurse. Example: hashes 3 and 35 share slot 3 at
        // shift 0, then take slots 0 and 1 at shift 5, with the entries ordered by bit.
        if (bitA == bitB) return new Node(bitA, new[] { Merge(a, hashA, b, shift + Bits) });
        return bitA < bitB
            ? new Node(bitA | bitB, new[] { a, b })
            : new Node(bitA | bitB, new object[] { b, a });
    }

    public PersistentMap<TKey, TValue> Remove(TKey key)
    {
        var hash = HashOf(key);
        var removed = false;
        var result = Remove(root, 0, key, hash, ref removed);
        // removed decides whether a new map is built, so a missing key returns this map, and Count
        // drops by one exactly when a key was removed.
        return removed ? new PersistentMap<TKey, TValue>(result as Node ?? Wrap(result), Count - 1) : this;
    }

    static Node Wrap(object entry) =>
        entry is null ? null
        : entry is Leaf singular ? new Node(1u << Slot(singular.Hash, 0), new object[] { singular })
        : entry is Collision conflict ? new Node(1u << Slot(conflict.Hash, 0), new object[] { conflict })
        : (Node)entry;

    static object Remove(Node node, int shift, TKey key, int hash, ref bool removed)
    {
        if (node is null) return null;

        var bit = 1u << Slot(hash, shift);
        if ((node.Bitmap & bit) == 0) return node;

        var position = Position(node.Bitmap, bit);
        var existing = node.Entries[position];
        object next;
        if (existing is Leaf found)
        {
            if (found.Hash != hash || !Comparer.Equals(found.Key, key)) return node;
            removed = true;
            next = null;
        }
        else if (existing is Collision conflict)
        {
            var index = Array.FindIndex(conflict.Leaves, candidate => Comparer.Equals(candidate.Key, key));
            if (index < 0) return node;
            removed = true;
            // A two-leaf collision shrinks to its remaining leaf, so a Collision always holds at
            // least two keys.
            if (conflict.Leaves.Length == 2) next = conflict.Leaves[1 - index];
            else
            {
                var leaves = new Leaf[conflict.Leaves.Length - 1];
                Array.Copy(conflict.Leaves, 0, leaves, 0, index);
                Array.Copy(conflict.Leaves, index + 1, leaves, index, leaves.Length - index);
                next = new Collision(hash, leaves);
            }
        }
        else
        {
            var subnode = (Node)existing;
            var changed = Remove(subnode, shift + Bits, key, hash, ref removed);
            if (ReferenceEquals(changed, subnode)) return node;
            next = changed;
        }

        if (next is null)
        {
            // When the last entry goes, no node is left, and the parent drops its slot in turn. At
            // the root this yields a null root.
            if (node.Entries.Length == 1) return null;
            // Below the root, a node left holding a single leaf or collision is replaced by that entry.
            if (node.Entries.Length == 2 && shift > 0)
            {
                var sibling = node.Entries[1 - position];
                if (sibling is Leaf || sibling is Collision) return node.Entries[1 - position];
            }
            var entries = new object[node.Entries.Length - 1];
            Array.Copy(node.Entries, 0, entries, 0, position);
            Array.Copy(node.Entries, position + 1, entries, position, entries.Length - position);
            return new Node(node.Bitmap & ~bit, entries);
        }

        // Below the root, a node that held only this entry passes a collapsed leaf or collision
        // further up, so chains of single-entry nodes shrink as they empty.
        if (node.Entries.Length == 1 && shift > 0 && next is Leaf or Collision) return next;
        var rewritten = (object[])node.Entries.Clone();
        rewritten[position] = next;
        return new Node(node.Bitmap, rewritten);
    }

    public static PersistentMap<TKey, TValue> From(IEnumerable<KeyValuePair<TKey, TValue>> pairs)
    {
        var map = Empty;
        // A later pair with a key seen before overwrites the earlier value.
        foreach (var (key, value) in pairs) map = map.SetItem(key, value);
        return map;
    }

    public IEnumerable<TKey> Keys
    {
        get { foreach (var pair in this) yield return pair.Key; }
    }

    public IEnumerable<TValue> Values
    {
        get { foreach (var pair in this) yield return pair.Value; }
    }

    /// <summary>
    /// Walks the trie without materialising it: an iterative depth-first traversal pairing each node with
    /// the next entry index it still owes, so breaking out of the enumeration leaves nothing behind. Not
    /// insertion ordered.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        if (root is null) yield break;

        var stack = new System.Collections.Generic.Stack<(Node Node, int Index)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            var (node, index) = stack.Pop();
            // The node goes back on the stack with index + 1 before its entry is handled, so a
            // child node is finished before its later siblings and the order follows slot order.
            if (index >= node.Entries.Length) continue;
            stack.Push((node, index + 1));

            switch (node.Entries[index])
            {
                case Leaf leaf:
                    yield return new KeyValuePair<TKey, TValue>(leaf.Key, leaf.Value);
                    break;
                case Collision conflict:
                    foreach (var collided in conflict.Leaves) yield return new KeyValuePair<TKey, TValue>(collided.Key, collided.Value);
                    break;
                default:
                    stack.Push(((Node)node.Entries[index], 0));
                    break;
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
