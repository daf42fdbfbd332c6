/*
 * Audits one value at a time. It encodes the value into a chunk with a WorldStore and reads that
 * chunk back both as a JToken and into a FlatJson table. Every reading must match the original in
 * text, deep equality, structure, canonical bytes and leaf hash. Difference returns the first
 * mismatch it meets as a message, with TypeDifference supplying the structural part. Totals runs
 * Difference for each value and sums the counts and chunk sizes. Anchored is a separate helper
 * that copies a hex without the growth fields of its anchored plants.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
	/// <summary>
	/// An audit of a <see cref="WorldStore"/>: for one value, make a chunk, read it back, and compare
	/// the readings — the text Newtonsoft writes, deep equality, structure (a double compares by its
	/// bits), the canonical bytes and the leaf hash — together with the same chunk read into a
	/// <see cref="FlatJson"/>. <see cref="TypeDifference"/> names the first structural mismatch.
	/// </summary>
	public static class WorldStoreCheck
	{
		/// <summary>Totals over the values an audit walked.</summary>
		public sealed class Totals
		{
			public int Values;
			public int Failures;
			/// <summary>
			/// Sum of each encoded chunk's ManagedBytes; a value the store refuses adds zero.
			/// </summary>
			public long ChunkBytes;
			public readonly System.Collections.Generic.List<string> Differences = new System.Collections.Generic.List<string>();

			/// <summary>Checks one value and adds it to the totals; the first 20 differences are kept.</summary>
			public void Add(WorldStore store, WorldHash.Hasher hasher, string id, JToken value)
			{
				Values++;
				string problem = Difference(store, hasher, id, value, out long bytes);
				ChunkBytes += bytes;
				// Every failure is counted, but only the first 20 messages are kept, so Failures
				// can exceed Differences.Count.
				if (problem != null) { Failures++; if (Differences.Count < 20) Differences.Add(problem); }
			}
		}

		/// <summary>What differs between a value and its chunk read back — text, deep equality, structure,
		/// canonical bytes, leaf — or null when nothing does; <c>chunkBytes</c> is the chunk's size. Texts
		/// quoted in a difference are clipped by <see cref="Clip"/>.</summary>
		public static string Difference(WorldStore store, WorldHash.Hasher hasher, string id, JToken value, out long chunkBytes)
		{
			chunkBytes = 0;
			// chunkBytes stays at zero on refusal, since there is no chunk to measure.
			if (!store.TryEncode(value, out WorldChunk chunk)) return id + ": the store refused the value";
			chunkBytes = chunk.ManagedBytes;
			JToken back = store.Decode(chunk);
			string text = value.ToString(Formatting.None), backText = back.ToString(Formatting.None);
			// The checks run in a fixed order and return at the first mismatch, so a message names
			// only one difference even when several exist.
			if (text != backText) return id + ": the text differs: " + Clip(text) + " / " + Clip(backText);
			if (!JToken.DeepEquals(value, back)) return id + ": DeepEquals differs";
			string structural = TypeDifference(value, back);
			if (structural != null) return id + ": " + structural;
			if (!Same(hasher.CanonicalBytes(value), hasher.CanonicalBytes(back))) return id + ": the canonical bytes differ";
			if (!Same(hasher.Leaf(id, value), hasher.Leaf(id, back))) return id + ": the leaf hash differs";

			// The same chunk read into a flat table: the same text and structure, the same bytes when
			// encoded again, and the same leaf.
			FlatJson flat = new FlatJson();
			store.ReadFlat(chunk, flat);
			JToken fromFlat = flat.ToJToken(0);
			if (fromFlat.ToString(Formatting.None) != text)
				return id + ": the flat table's text differs: " + Clip(fromFlat.ToString(Formatting.None));
			string flatStructure = TypeDifference(value, fromFlat);
			if (flatStructure != null) return id + ": flat table: " + flatStructure;
			// Re-encoding from the flat table at 0 must give exactly the bytes of the first chunk,
			// so both encoding paths are held to the same output.
			if (!store.TryEncode(flat, 0, out WorldChunk fromFlatChunk)) return id + ": the store refused the flat table";
			if (!Same(chunk.Bytes, fromFlatChunk.Bytes)) return id + ": the flat table encodes to other bytes";
			// The flat table's leaf is compared against the original value's leaf, not the decoded
			// one.
			if (!Same(hasher.Leaf(id, flat, 0), hasher.Leaf(id, value))) return id + ": the flat table's leaf hash differs";
			return null;
		}

		static string Clip(string text) { return text.Length <= 300 ? text : text.Substring(0, 300) + "…"; }
		static bool Same(byte[] a, byte[] b)
		{
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
			return true;
		}

		/// <summary>The first structural mismatch between two tokens — type, key set and order, item
		/// count, value type, the exact bits of a double — or null when there is none.</summary>
		public static string TypeDifference(JToken a, JToken b)
		{
			if (a.Type != b.Type) return $"token type {a.Type} / {b.Type} at {a.Path}";
			switch (a)
			{
				case JValue va:
					JValue vb = (JValue)b;
					// An int on the original side counts as a long, so a value built from an Int32
					// matches an Int64 read back; every other type, and a null Value, must match
					// exactly.
					System.Type ta = va.Value is int ? typeof(long) : va.Value?.GetType(), tb = vb.Value?.GetType();
					if (ta != tb) return $"value type {ta} / {tb} at {a.Path}";
					// Comparing bits rather than using == tells 0.0 from -0.0 and one NaN from
					// another; the cast holds because the value types have already matched.
					if (va.Value is double number && System.BitConverter.DoubleToInt64Bits(number) != System.BitConverter.DoubleToInt64Bits((double)vb.Value))
						return "double bits at " + a.Path;
					return null;
				case JObject oa:
					JObject ob = (JObject)b;
					if (oa.Count != ob.Count) return "key count at " + a.Path;
					// The counts are equal, so both enumerators end together; keys are matched by
					// position, so the same keys in another order fail.
					using (var ia = oa.Properties().GetEnumerator()) using (var ib = ob.Properties().GetEnumerator())
						while (ia.MoveNext() && ib.MoveNext())
						{
							if (ia.Current.Name != ib.Current.Name) return "key order at " + a.Path;
							string d = TypeDifference(ia.Current.Value, ib.Current.Value);
							if (d != null) return d;
						}
					return null;
				case JArray aa:
					JArray ab = (JArray)b;
					if (aa.Count != ab.Count) return "item count at " + a.Path;
					for (int i = 0; i < aa.Count; i++)
					{
						string d = TypeDifference(aa[i], ab[i]);
						if (d != null) return d;
					}
					return null;
				default:
					// Any other token type has already matched on Type and is not compared
					// further.
					return null;
			}
		}

		/// <summary>A deep copy of a hex with the growth fields of every anchored plant left out; the
		/// caller's hex is never touched.</summary>
		public static JObject Anchored(JObject hex)
		{
			JObject copy = (JObject)hex.DeepClone();
			// A hex without a plants object comes back as the plain copy.
			if (copy["plants"] is not JObject plants) return copy;
			// A placement may be one plant object or an array of them; a lone plant is wrapped so
			// both shapes are walked alike.
			foreach (JToken placement in plants.Values())
				foreach (JToken plant in placement is JArray list ? (System.Collections.Generic.IEnumerable<JToken>)list : new[] { placement })
					if (plant is JObject body && body["anchor"] is JObject)
						foreach (string field in new[] { "growthAge", "growth", "seeds", "seedProgress", "seedDropAt" })
							body.Remove(field);
			return copy;
		}
	}
}
