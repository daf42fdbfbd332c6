/*
 * Keeps the current leaf hash of every record and a 16-way hash tree three hex digits deep above
 * them, so two stores can compare roots and descend only into children whose hashes differ. Set
 * records a leaf, files its id under a bucket once, and marks the bucket path and its prefixes
 * dirty. Nothing is rehashed until Node, Root or Children runs, when Flush recomputes the dirty
 * buckets and then their ancestors. Absent nodes stand for the shared all-zero hash, so an empty
 * subtree stores nothing. One SHA-256 instance and two scratch buffers are reused throughout and
 * released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Torlavex.Net
{
    /// <summary>A hash tree over an entry set: ids are bucketed by three hex digits of their hash, under three levels of 16.</summary>
    /// <remarks>
    /// Hashes are truncated SHA-256 (WorldHash.HashBytes).
    ///
    /// A node's hash is the truncated SHA-256 of its children's hashes concatenated, in the order Children
    /// reports. An empty bucket, and a node with only empty children, is the all-zero hash, so an empty store's
    /// root is all zeros and a world with no leaves holds no node entries (nodes absent from the dictionary
    /// are implicitly this).
    ///
    /// Refreshing is lazy: Set marks the leaf's bucket and its ancestors dirty, and the next call to Node
    /// settles them, so the tree is current whenever Node or Children is asked.
    /// </remarks>
    public sealed class MerkleTree : IDisposable
    {
        /// <summary>Levels between a leaf and the root.</summary>
        public const int Depth = 3;

        /// <summary>Leaf hashes by id.</summary>
        readonly Dictionary<string, byte[]> leaves = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>The bucket (three hex digits) each present id hangs under, so a change of value needs no re-hash of it.</summary>
        readonly Dictionary<string, string> bucketOf = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Sorted ids per bucket. Sorted because the bucket's hash depends on the order its leaves are hashed in.</summary>
        readonly Dictionary<string, SortedSet<string>> buckets = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);

        /// <summary>Internal node and bucket hashes by path; a path absent here is the all-zero hash of what is beneath it.</summary>
        readonly Dictionary<string, byte[]> nodes = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>Paths whose node or bucket changed since the last flush. Paths of every length share the one set; Flush visits them longest first, so a parent is only touched once all of its changed children are already in place.</summary>
        readonly HashSet<string> dirty = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Shared by bucket naming in Set and by every hash in Flush.
        /// </summary>
        readonly SHA256 sha = SHA256.Create();

        /// <summary>256 bytes for the 16 child hashes of an internal node.</summary>
        readonly byte[] scratch = new byte[256];

        /// <summary>Concatenated leaf hashes of one bucket; grown as needed.</summary>
        byte[] bucketScratch = new byte[1024];

        /// <summary>The canonical all-zero hash, shared because it is immutable.</summary>
        static readonly byte[] Zero = new byte[WorldHash.HashBytes];

        /// <summary>Lowercase hex digits, one per child.</summary>
        const string Digits = "0123456789abcdef";

        /// <summary>Leaves currently present.</summary>
        public int Count => leaves.Count;

        /// <summary>Adds, replaces or, with <paramref name="hash"/> null, removes the leaf at <paramref name="id"/>.</summary>
        public void Set(string id, byte[] hash)
        {
            string bucket;
            // An id's bucket is computed on first insert and remembered, so replacing its hash
            // skips hashing the id again.
            if (!bucketOf.TryGetValue(id, out bucket))
            {
                // Removing an id that was never added changes nothing and marks nothing dirty.
                if (hash == null) return;
                bucketOf[id] = bucket = WorldHash.BucketPath(id, sha);
            }

            if (hash != null)
            {
                // Replaces any earlier hash; adding an id that is already in its sorted set
                // changes nothing.
                leaves[id] = hash;
                SortedSet<string> set;
                if (!buckets.TryGetValue(bucket, out set)) buckets[bucket] = set = new SortedSet<string>(StringComparer.Ordinal);
                set.Add(id);
            }
            else if (leaves.Remove(id))
            {
                // The bucket's set stays in buckets even when it empties; Flush treats an empty
                // set like a missing one and gives it the zero hash.
                bucketOf.Remove(id);
                SortedSet<string> set;
                if (buckets.TryGetValue(bucket, out set)) set.Remove(id);
            }
            else
            {
                // Nothing was removed, so nothing is marked dirty.
                return;
            }

            // Marks the bucket and every ancestor, so bucket "3fa" dirties "", "3", "3f" and
            // "3fa". This happens even when the new hash equals the old one.
            for (int took = 0; took <= Depth; took++) dirty.Add(bucket.Substring(0, took));
        }

        /// <summary>The hash at a leaf, null if absent.</summary>
        public byte[] Leaf(string id)
        {
            byte[] hash;
            // Returns the stored array itself.
            return leaves.TryGetValue(id, out hash) ? hash : null;
        }

        /// <summary>The node at a 0..3 digit path (hex digits, empty for the root); three digits name a bucket, whose hash covers its leaves rather than sixteen nodes.</summary>
        public byte[] Node(string path)
        {
            // Any pending Set is settled first, so the answer reflects every change made so far.
            if (dirty.Count > 0) Flush();
            byte[] hash;
            // A path with nothing beneath it, or any path never stored, reads as the shared zero
            // hash.
            return nodes.TryGetValue(path, out hash) ? hash : Zero;
        }

        /// <summary>The root node in hex as the protocol carries it.</summary>
        public string Root { get { return WorldHash.Hex(Node("")); } }

        /// <summary>Sixteen hex-encoded hashes, one per digit appended to the path; below a two-digit path these are bucket hashes, which cover a bucket's leaves rather than sixteen nodes.</summary>
        public string[] Children(string path)
        {
            // Three digits name a bucket, whose contents come from Bucket instead.
            if (path.Length >= Depth) throw new ArgumentException("A bucket has leaves, not children.", "path");
            string[] children = new string[16];
            // For path "3f" this reads buckets "3f0" to "3ff", and an empty one shows as 32 zeros.
            // Only the first Node call can trigger a flush.
            for (int digit = 0; digit < 16; digit++) children[digit] = WorldHash.Hex(Node(path + Digits[digit]));
            return children;
        }

        /// <summary>Present ids and hex hashes under a three-digit path, keyed by ordinal id; empty for an empty bucket. A copy.</summary>
        public Dictionary<string, string> Bucket(string path)
        {
            // Only a full bucket path is accepted, so callers cannot ask for leaves under an
            // internal node.
            if (path.Length != Depth) throw new ArgumentException("Buckets have three digits.", "path");
            Dictionary<string, string> out_ = new Dictionary<string, string>(StringComparer.Ordinal);
            SortedSet<string> set;
            // Every id in a bucket set also has a leaf, since Set adds and removes them together;
            // ids come out in ordinal order.
            if (buckets.TryGetValue(path, out set))
                foreach (string id in set) out_[id] = WorldHash.Hex(leaves[id]);
            return out_;
        }

        /// <summary>Settles the changed buckets and their ancestors, longest paths first.</summary>
        void Flush()
        {
            // Copied and then cleared before hashing, so dirty is empty once the loop ends.
            List<string> paths = new List<string>(dirty);
            dirty.Clear();

            // Longest first, so every child of a path here is already final by the time the path is visited: a bucket covers its leaves, an internal path its children.
            paths.Sort((a, b) => b.Length.CompareTo(a.Length));

            foreach (string path in paths)
            {
                byte[] hash;
                // A three-digit path is a bucket, whose hash covers the leaves filed under it.
                if (path.Length == Depth)
                {
                    hash = Zero;
                    SortedSet<string> set;
                    if (buckets.TryGetValue(path, out set) && set.Count > 0)
                    {
                        // Example: a bucket of three ids hashes 48 bytes, their leaf hashes
                        // concatenated in ordinal id order, so two stores with the same contents
                        // produce the same bytes.
                        int bytes = set.Count * WorldHash.HashBytes;
                        // Grown to twice the need and never shrunk.
                        if (bucketScratch.Length < bytes) bucketScratch = new byte[bytes * 2];
                        int at = 0;
                        foreach (string id in set)
                        {
                            Array.Copy(leaves[id], 0, bucketScratch, at, WorldHash.HashBytes);
                            at += WorldHash.HashBytes;
                        }
                        // The filled region's exact length, so SHA-256 reads none of the capacity's slack.
                        hash = Truncate(sha.ComputeHash(bucketScratch, 0, bytes));
                    }
                }
                else
                {
                    // An internal node hashes its sixteen child hashes, digits 0 to f, which
                    // always fill exactly 256 bytes.
                    bool empty = true;
                    for (int digit = 0; digit < 16; digit++)
                    {
                        byte[] node;
                        byte[] child = nodes.TryGetValue(path + Digits[digit], out node) ? node : Zero;
                        // A reference comparison: only absent children yield the shared Zero,
                        // because nodes never stores it.
                        if (child != Zero) empty = false;
                        Array.Copy(child, 0, scratch, digit * WorldHash.HashBytes, WorldHash.HashBytes);
                    }
                    // When every child is empty, the node takes the zero hash without hashing, so
                    // an empty subtree reads as zeros at every level.
                    hash = empty ? Zero : Truncate(sha.ComputeHash(scratch));
                }

                // Zero hashes are removed rather than stored, so nodes holds only non-empty paths
                // and an emptied subtree gives up its entries.
                if (hash == Zero) nodes.Remove(path);
                else nodes[path] = hash;
            }
        }

        /// <summary>Truncates to the first WorldHash.HashBytes bytes, as WorldHash.Hasher does for a record's hash.</summary>
        static byte[] Truncate(byte[] full)
        {
            // Always a fresh array, so a stored hash never shares storage with Zero.
            byte[] hash = new byte[WorldHash.HashBytes];
            Array.Copy(full, hash, WorldHash.HashBytes);
            return hash;
        }

        /// <summary>
        /// Releases the SHA-256 instance; a later Set of a new id or a Flush cannot hash.
        /// </summary>
        public void Dispose()
        {
            sha.Dispose();
        }
    }
}
