/*
 * Holds at most Capacity WorldSyncStore objects in a most-recent-first linked list, each under a
 * newline-joined key built by KeyFor. Keep puts a store at the front and disposes any store that
 * falls off the end. Take hands a store back out, and the keeper no longer disposes it. DropAll
 * and DropSite dispose stores on request. The key layout matters because DropSite reads the world
 * and site back from their line positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Net
{
	/// <summary>
	/// A couple of kept data stores (alongside <see cref="WorldStore"/>): when the game moves to
	/// another site, the store it leaves can be kept in memory, so a player who goes back finds the
	/// data still there instead of reading it again.
	/// </summary>
	public static class WorldStoreKeeper
	{
		/// <summary>More stores than this are not kept.</summary>
		public const int Capacity = 2;

		sealed class Entry { public string Key; public WorldSyncStore Store; }

		/// <summary>The most recently kept first.</summary>
		static readonly LinkedList<Entry> kept = new LinkedList<Entry>();

		/// <summary>The key of a cache: server, world, site, user, the versions and the site data's
		/// hash, one per line.</summary>
		public static string KeyFor(WorldCache.Key key)
		{
			return string.Join("\n", key.Server, key.World, key.Site, key.UserId,
				key.RulesetVersion, key.ProtocolVersion, key.SyncVersion, key.SiteDataSha256);
		}

		/// <summary>Keeps a store under its key (the oldest ones go over the capacity). Anything already
		/// under this key is replaced.</summary>
		public static void Keep(string key, WorldSyncStore store)
		{
			if (store == null || key == null) return;
			// Removing first moves a re-kept key to the front instead of adding a duplicate entry.
			Entry again = Remove(key);
			// Keeping the same store again under its key leaves it alive; a different store that
			// was under that key is disposed.
			if (again != null && again.Store != store) again.Store.Dispose();   // ours to end when not kept under the same key
			kept.AddFirst(new Entry { Key = key, Store = store });
			// With a capacity of 2, keeping A, then B, then C leaves C and B and disposes A.
			while (kept.Count > Capacity)
			{
				Entry over = kept.Last.Value;
				kept.RemoveLast();
				over.Store.Dispose();
				Debug.Log($"World stores: dropped the oldest kept store ({Short(over.Key)}); {Capacity} are kept.");
			}
		}

		/// <summary>The kept store under the key, out of the keeper — or null.</summary>
		public static WorldSyncStore Take(string key)
		{
			// The caller now owns the store; the keeper will not dispose it.
			return Remove(key)?.Store;
		}

		static Entry Remove(string key)
		{
			for (LinkedListNode<Entry> node = kept.First; node != null; node = node.Next)
				if (node.Value.Key == key) { kept.Remove(node); return node.Value; }
			return null;
		}

		/// <summary>Drops every kept store; the reason goes to the log.</summary>
		public static void DropAll(string why)
		{
			if (kept.Count == 0) return;
			Debug.Log($"World stores: dropped {kept.Count} kept store(s): {why}.");
			foreach (Entry entry in kept) entry.Store.Dispose();
			kept.Clear();
		}

		/// <summary>Drops the stores of one site of one world; the second and third lines of a key are
		/// the world and the site.</summary>
		public static int DropSite(string world, string site, string why)
		{
			int dropped = 0;
			// next is read before Remove because a removed node no longer links to the rest of the
			// list.
			for (LinkedListNode<Entry> node = kept.First, next; node != null; node = next)
			{
				next = node.Next;
				string[] parts = node.Value.Key.Split('\n');
				// The length guard skips keys with fewer than three lines, so indexing parts[2]
				// cannot fail.
				if (parts.Length > 2 && parts[1] == world && parts[2] == site)
				{
					kept.Remove(node);
					node.Value.Store.Dispose();
					dropped++;
				}
			}
			if (dropped > 0) Debug.Log($"World stores: dropped {dropped} kept store(s) of {site}: {why}.");
			return dropped;
		}

		/// <summary>The stores still kept.</summary>
		public static int Count { get { return kept.Count; } }

		static string Short(string key)
		{
			return key.Length <= 60 ? key : key.Substring(0, 60) + "…";
		}
	}
}
