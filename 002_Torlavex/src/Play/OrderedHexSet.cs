/*
 * Keeps a set of string ids in insertion order, with a linked list for the order and a dictionary
 * from each id to its list node, so lookup and removal need no scan. Every mutator updates both
 * together, so Count can be read from the dictionary alone. ReorderFrom lifts a tail off the list
 * and re-appends it in the order SpiralSort gives, leaving the head untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavex.Play
{
	/// <summary>A set of plant ids that keeps the order they were added in. Iteration follows that order, and
	/// <see cref="ReorderFrom"/> can put a tail of it back on the order <see cref="SpiralSort"/> gives.</summary>
	public sealed class OrderedHexSet : ICollection<string>, IReadOnlyCollection<string>
	{
		readonly LinkedList<string> order = new LinkedList<string>();
		/// <summary>
		/// Ordinal comparison, so ids that differ only in case are separate entries.
		/// </summary>
		readonly Dictionary<string, LinkedListNode<string>> nodes = new Dictionary<string, LinkedListNode<string>>(StringComparer.Ordinal);

		public int Count { get { return nodes.Count; } }
		public bool IsReadOnly { get { return false; } }

		public bool Contains(string id) { return id != null && nodes.ContainsKey(id); }

		/// <summary>Adds an id at the end; false if it is null or already here.</summary>
		public bool Append(string id)
		{
			if (id == null || nodes.ContainsKey(id)) return false;
			nodes[id] = order.AddLast(id);
			return true;
		}

		/// <summary>
		/// Through ICollection a null or duplicate add is ignored silently, whereas Append reports
		/// it.
		/// </summary>
		public void Add(string id) { Append(id); }

		public bool Remove(string id)
		{
			LinkedListNode<string> node;
			if (id == null || !nodes.TryGetValue(id, out node)) return false;
			order.Remove(node);
			nodes.Remove(id);
			return true;
		}

		/// <summary>Removes every id <paramref name="match"/> accepts, keeping the order of the rest.</summary>
		public int RemoveWhere(Predicate<string> match)
		{
			int removed = 0;
			for (var node = order.First; node != null;)
			{
				// Taken before the match runs, because removing a node from the list clears its
				// Next.
				var after = node.Next;
				if (match(node.Value)) { nodes.Remove(node.Value); order.Remove(node); removed++; }
				node = after;
			}
			return removed;
		}

		public void Clear() { order.Clear(); nodes.Clear(); }

		/// <summary>Re-sorts the ids from position <paramref name="start"/> onwards by <see cref="SpiralSort"/>;
		/// the ids before it keep their places. Does nothing when fewer than two ids would be sorted.</summary>
		public void ReorderFrom(int start, Func<string, (int, double, string)> key)
		{
			// With five ids, start 4 leaves a single id and start 5 leaves none, so both return
			// unchanged, as does a negative start.
			if (start < 0 || start >= order.Count - 1) return;
			var behind = new List<string>();
			var node = order.First;
			for (var i = 0; i < start; i++) node = node.Next;
			for (; node != null; node = node.Next) behind.Add(node.Value);
			// Re-appending through Append adds each key's third item rather than the original id,
			// so a null or repeated third item is dropped and the set shrinks.
			foreach (var id in behind) Remove(id);
			foreach (var id in SpiralSort(behind, key)) Append(id);
		}

		/// <summary>Sorts ids by the key's first item, then its second, then its third (ordinal), and returns the third
		/// items in that order.</summary>
		public static List<string> SpiralSort(IEnumerable<string> ids, Func<string, (int, double, string)> key)
		{
			return ids.Select(key)
				.OrderBy(k => k.Item1)
				.ThenBy(k => k.Item2, Comparer<double>.Default)
				.ThenBy(k => k.Item3, StringComparer.Ordinal)
				.Select(k => k.Item3)
				.ToList();
		}

		public void CopyTo(string[] array, int index)
		{
			foreach (var id in order) array[index++] = id;
		}

		public IEnumerator<string> GetEnumerator() { return order.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
