/*
 * Reads the structures listed in a site's override JSON and appends them to the site's
 * infrastructure list, giving each one a footprint polygon in the site's x, z plane. AddTo finds
 * the file by site id and has FromJson build the structures. It then adds each one and records its
 * id in PresentationOnly. FromJson makes a 32-point circle when a diameter is given, and otherwise
 * a four-corner rectangle turned by facingDegrees.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Torlavex.World.Buildings;
using UnityEngine;
namespace Torlavex.World
{
	public static class SiteStructures
	{
		/// <summary>
		/// Returns how many structures were added, or 0 when there is no site, no id or no override
		/// file.
		/// </summary>
		public static int AddTo(SiteData site)
		{
			if (site == null)
				return 0;
			string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", site.siteId + ".json");
			if (string.IsNullOrEmpty(site.siteId) || !File.Exists(path))
				return 0;
			List<SiteData.Structure> structures = FromJson(SiteOverrides.Read(path), path);
			site.infrastructure ??= new List<SiteData.Structure>();
			foreach (SiteData.Structure structure in structures)
			{
				// The check runs against the list as it grows, so an id repeated within the file
				// throws, as does one already in the site data.
				if (site.infrastructure.Exists((SiteData.Structure s) => s.id == structure.id))
					throw new InvalidDataException(path + ": structure '" + structure.id + "' already exists in the site data.");
				site.infrastructure.Add(structure);
				// The set is shared by all sites, and AddTo does not clear it.
				PresentationOnly.Add(structure.id);
			}
			return structures.Count;
		}

		public static List<SiteData.Structure> FromJson(JObject document, string path)
		{
			var structures = new List<SiteData.Structure>();
			var array = document["addedStructures"] as JArray;
			if (array == null)
				return structures;
			foreach (JToken token in array)
			{
				string id = (string)token["id"] ?? throw new InvalidDataException(path + ": a structure needs an \"id\".");
				string kind = (string)token["kind"] ?? throw new InvalidDataException(path + ": structure '" + id + "' needs a \"kind\".");
				var center = token["center"] as JObject;
				if (center == null || token["heightMeters"] == null)
					throw new InvalidDataException(path + ": structure '" + id + "' needs center and heightMeters.");
				float x = (float)center["x"], z = (float)center["z"];

				// A diameter takes precedence: when it is present, any length and width are
				// ignored.
				if (token["diameterMeters"] != null)
				{
					float radius = ((float)token["diameterMeters"]) / 2f;
					if (radius <= 0f)
						throw new InvalidDataException(path + ": structure '" + id + "' needs a positive diameterMeters.");
					var circle = new List<SiteData.Point>();
					for (int segment = 0; segment < 32; segment++)
					{
						// The 32 points are 11.25 degrees apart; a diameter of 10 gives radius 5,
						// so the first point sits at (x + 5, z).
						float angle = segment * Mathf.PI * 2f / 32f;
						circle.Add(new SiteData.Point
						{
							x = x + Mathf.Cos(angle) * radius,
							z = z + Mathf.Sin(angle) * radius
						});
					}
					structures.Add(new SiteData.Structure
					{
						id = id, kind = kind,
						heightMeters = (float)token["heightMeters"],
						center = new SiteData.Point { x = x, z = z },
						footprint = circle
					});
					continue;
				}

				if (token["lengthMeters"] == null || token["widthMeters"] == null)
					throw new InvalidDataException(path + ": structure '" + id + "' needs lengthMeters and widthMeters, or diameterMeters.");
				float length = (float)token["lengthMeters"], width = (float)token["widthMeters"];
				if (length <= 0f || width <= 0f)
					throw new InvalidDataException(path + ": structure '" + id + "' needs a positive size.");
				// facingDegrees turns the length axis from +x toward +z, and is 0 when absent.
				float facing = (float?)token["facingDegrees"] ?? 0f;
				float radians = facing * Mathf.Deg2Rad;
				Vector2 forward = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
				Vector2 across = new Vector2(-forward.y, forward.x);
				var footprint = new List<SiteData.Point>();
				// The corners go around the rectangle in order; with centre (0, 0), length 4,
				// width 2 and facing 0 they are (-2, -1), (2, -1), (2, 1), (-2, 1).
				foreach ((float lengthwise, float sideways) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
				{
					Vector2 corner = new Vector2(x, z) + forward * (lengthwise * length / 2f) + across * (sideways * width / 2f);
					footprint.Add(new SiteData.Point { x = corner.x, z = corner.y });
				}
				structures.Add(new SiteData.Structure
				{
					id = id, kind = kind,
					heightMeters = (float)token["heightMeters"],
					center = new SiteData.Point { x = x, z = z },
					footprint = footprint
				});
			}
			return structures;
		}

		/// <summary>Ids of the structures added by <see cref="AddTo"/>, which are for presentation only.</summary>
		public static readonly HashSet<string> PresentationOnly = new HashSet<string>();
	}

}
