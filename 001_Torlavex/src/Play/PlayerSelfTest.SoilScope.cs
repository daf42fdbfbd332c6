/*
 * Drives the self-test's input, audio, soil, graphics and rendering checks through small holder
 * classes, each keeping the state that one group of test steps shares. Coroutines such as Drag,
 * FindFreeSpot, WaitForSent and ViewFlower queue mouse and keyboard state events or move the
 * camera, then wait a few frames before reading game state. Coroutines cannot return values, so
 * Drag and FindFreeSpot write their answers into the first slot of an array field or parameter,
 * and the caller reads it once the iterator ends. Checks and skips are reported through the outer
 * test's Check and Skip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UITK = UnityEngine.UIElements;

namespace Torlavex.Play
{

public sealed partial class PlayerSelfTest : MonoBehaviour
{
	sealed partial class PlantScope
	{
		public PlayerSelfTest test;

		public SiteController controller;
		// The plant's glint, and how many times it had played before the action under test.
		public PlantGlint glint;
		public int played;

		internal string ShownPlantId()
		{
			// Takes the first resident of this cell in the live world whose id is non-null and
			// which the view is currently drawing. The result is null when no resident is shown.
			return SiteRules.Residents(WorldCells.Hex(controller.World, cell.index))
				.Select(p => (string)p["id"])
				.FirstOrDefault(id => id != null && test.bootstrap.View.PlantOf(id) != null);
		}

		internal bool HasShownPlant()
		{
			return ShownPlantId() != null;
		}

		internal bool PlayedAgain()
		{
			// True once the glint has played more times than the count held in played, so played
			// must be read before the action under test.
			return glint.Played > played;
		}

		internal bool SparkleOff()
		{
			return !glint.SparkleOn;
		}

		internal bool LeftWorld()
		{
			return !test.bootstrap.View.ShowingWorld;
		}

		internal bool IsOtherCell(SiteData.Cell c)
		{
			return c != cell;
		}

		internal bool RecruitsGone()
		{
			return test.bootstrap.View.PlantOf(RecruitTakenId) == null && test.bootstrap.View.PlantOf(RecruitLateId) == null;
		}

		internal SiteData.Cell CellAt(string n)
		{
			SiteData.Cell found;
			// An index missing from the site yields null rather than throwing, so callers can
			// probe indices freely.
			if (!test.bootstrap.Site.CellsByIndex.TryGetValue(n, out found))
			{
				return null;
			}
			return found;
		}

		internal bool SparkleStopped()
		{
			return !glint.SparkleOn;
		}
	}

	/// <summary>
	/// Copies the plants of cell onto another cell in a deep-cloned world, so a plant can be
	/// planted without touching the live world.
	/// </summary>
	sealed class CopyScope
	{
		public SiteData.Cell cell;
		public string copyFault;
		public string planted;

		internal JObject WithPlantCopied(JObject world, SiteData.Cell into, string id, string origin)
		{
			// The copy is deep, so the edits below never reach the world passed in.
			JObject copy = (JObject)world.DeepClone();
			WorldCells.Attach(copy, WorldCells.CompactOf(world));
			// The plants are read from the original world, not the copy, so earlier edits to the
			// copy do not affect the source.
			JObject plants = WorldCells.Hex(world, cell.index)?["plants"] as JObject;
			if (plants == null)
			{
				// A null return always comes with copyFault set to the reason, which callers can
				// report.
				copyFault = cell.index + " has no plants";
				return null;
			}
			// The target keeps its own other fields, cloned, or starts empty when the hex does not
			// exist, and its plants are then replaced wholesale.
			JObject target = WorldCells.Hex(world, into.index)?.DeepClone() as JObject ?? new JObject();
			target["plants"] = plants.DeepClone();
			WorldCells.Writable(copy)[into.index] = target;
			JObject plant = SiteRules.Residents(target).FirstOrDefault(p => (string)p["id"] == planted);
			if (plant == null)
			{
				copyFault = planted + " is not among " + cell.index + "'s plants (" + plants.ToString(Formatting.None) + ")";
				return null;
			}
			// The matched plant gets the new id, an establishment holding only the origin, and
			// growth 1.
			plant["id"] = id;
			plant["establishment"] = new JObject { ["origin"] = origin };
			plant["growth"] = 1;
			return copy;
		}
	}

	sealed class ChimeScope
	{
		public PlantGlint glint;
		public int rate;
		public int channels;
		public float[] heard;

		/// <summary>
		/// Counts as loaded when PlantGlintChime.Clip returns a clip for this glint's chime index
		/// at 0.
		/// </summary>
		internal bool ChimeLoaded()
		{
			return PlantGlintChime.Clip(glint.ChimeIndex, 0) != null;
		}

		internal bool SparkleOff()
		{
			return !glint.SparkleOn;
		}

		// The loudest 50 ms window of the sample-to-sample change, in decibels.
		internal float LoudestChange(int from, int to)
		{
			// Window is 50 ms of frames times the channel count, at least one frame. For example,
			// 48000 Hz stereo gives 2400 × 2 = 4800 samples.
			int window = Mathf.Max(1, (int)(0.05f * rate)) * channels;
			float loudest = -99f;
			// Starting at least one frame in keeps heard[i - channels] in range. Each sample is
			// compared with the same channel's previous sample, and only whole windows that end by
			// to are measured.
			for (int start = Mathf.Max(from, channels); start + window <= to; start += window)
			{
				double sum = 0d;
				for (int i = start; i < start + window; i++)
				{
					sum += (heard[i] - heard[i - channels]) * (heard[i] - heard[i - channels]);
				}
				double rms = Math.Sqrt(sum / window);
				// Near-silent windows are skipped, so -99 comes back when every window is quieter
				// than 1e-5 RMS or none fits. For example, an RMS of 0.1 gives 20 × log10(0.1) =
				// -20 dB.
				if (rms > 1e-05)
				{
					loudest = Mathf.Max(loudest, (float)(20d * Math.Log10(rms)));
				}
			}
			return loudest;
		}
	}

	sealed class PanelScope
	{
		public UITK.VisualElement panel;

		// An option's panel child is named "graphics-<id>".
		internal (GraphicsOption option, UITK.Toggle toggle) ToggleOf(GraphicsOption option)
		{
			// Returns the option with a null toggle when the row is missing or holds no Toggle.
			UITK.VisualElement row = UITK.UQueryExtensions.Q(panel, "graphics-" + option.Id);
			UITK.Toggle toggle = row == null ? null : UITK.UQueryExtensions.Q<UITK.Toggle>(row);
			return (option, toggle);
		}
	}

	sealed class RowScope
	{
		public UITK.VisualElement row;

		internal bool IsOtherRow(UITK.VisualElement e)
		{
			return e != row;
		}
	}

	sealed class GraphicsScope
	{
		public PlayerSelfTest test;
		public SiteController controller;
		public IGraphicsMap map;
		public SiteCameraController camera;
		public GraphicsTest graphicsTest;
		public string own;

		internal bool InOwnWorld()
		{
			// Needs both a loaded world and a connected session; a missing session counts as not
			// connected.
			if (test.bootstrap.View?.World != null)
			{
				return controller.Session?.Connected ?? false;
			}
			return false;
		}

		internal bool MapSettled()
		{
			// Because && binds tighter, this holds either on the map, or when a problem is set and
			// loading has stopped.
			return map.OnMap || map.Problem != null && !map.Busy;
		}

		internal bool CameraStill()
		{
			return !camera.Guiding;
		}

		internal bool IsOtherTest(GraphicsTest t)
		{
			return t != graphicsTest;
		}

		internal bool CameraStopped()
		{
			return !camera.Guiding;
		}

		internal bool BackInOwnWorld()
		{
			// Back home means the map is idle and closed, the session's world namespace equals
			// own, and a world is loaded.
			if (!map.Busy && !map.OnMap && test.bootstrap.Session?.Client.WorldNamespace == own)
			{
				return test.bootstrap.View?.World != null;
			}
			return false;
		}
	}

	sealed class StreakScope
	{
		public Camera camera;
		public int drawnFrame;
		public Vector2 focus;
		public SiteCameraController controller;
		public PlayerSelfTest test;
		public bool byHand;
		public RenderTexture target;
		public Texture2D readback;
		public int width;
		public int height;
		public bool saving;

		internal void OnCameraRendered(ScriptableRenderContext context, Camera drawn)
		{
			// Records the frame on which this camera was drawn, so waiting code can tell that a
			// fresh image exists.
			if (drawn == camera)
			{
				drawnFrame = Time.frameCount;
			}
		}

		internal void FrameAt(int frame)
		{
			// Moves the focus point along a fixed heading in proportion to frame. x grows along
			// along.x while z shrinks along along.y, and the camera is framed at ground height
			// there.
			float distance = frame / OfflineStartSeconds * 4f;
			Vector2 along = new Vector2(Mathf.Sin(-1.2840387f), Mathf.Cos(-1.2840387f)) * -1f;
			float x = focus.x + along.x * distance;
			float z = focus.y - along.y * distance;
			controller.Frame(SiteFrame.ToUnity(x, test.bootstrap.GroundY(x, z), z), 3f, 0.12f, -1.2840387f);
		}

		internal IEnumerator RenderByHand()
		{
			// With byHand the camera is drawn explicitly; either way one frame passes.
			if (byHand)
			{
				camera.Render();
			}
			yield return null;
		}

		internal float[] ReadLuminance(string save)
		{
			RenderTexture previous = RenderTexture.active;
			// ReadPixels reads from the active render texture, so target is made active and the
			// previous one is restored afterwards.
			RenderTexture.active = target;
			readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
			readback.Apply();
			RenderTexture.active = previous;
			// A PNG is written only when a name is given, saving is on and a capture directory
			// exists.
			if (save != null && saving)
			{
				string directory = CaptureDirectory;
				if (directory != null)
				{
					Directory.CreateDirectory(directory);
					File.WriteAllBytes(Path.Combine(directory, "grassstreaks-" + save + ".png"), readback.EncodeToPNG());
				}
			}
			Color32[] pixels = readback.GetPixels32();
			float[] luminance = new float[pixels.Length];
			for (int i = 0; i < pixels.Length; i++)
			{
				// Rec. 709 luma weights on 0–255 channels sum to 1, so white gives 255 and black
				// 0.
				luminance[i] = 0.2126f * pixels[i].r + 0.7152f * pixels[i].g + 0.0722f * pixels[i].b;
			}
			return luminance;
		}
	}

	// Where a flower's views look from: its drawn box, the ground under it, the way it faces and its tier's size.
	struct FlowerFrame
	{
		public Bounds bounds;
		public float groundY;
		public Vector3 front;
		public float size;
	}

	sealed class SoilScope
	{
		public SiteController controller;
		public SiteData site;
		public List<SiteData.Cell> ring;
		public SiteData.Cell area;
		public SiteData.Cell soil4;
		public SiteData.Cell soil3;
		public WorldView view;
		public PlayerSelfTest test;

		internal IEnumerator WaitForSent()
		{
			// Waits until the session has nothing pending or 15 real seconds pass, then always
			// lets four more frames run. A timeout does not fail here.
			float until = Time.realtimeSinceStartup + 15f;
			while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
			{
				yield return null;
			}
			yield return Frames(4);
		}

		internal int LevelOf(SiteData.Cell cell)
		{
			return SoilValue.Level(controller.World, site, controller.Catalog, cell.index, FallenTrees.RuleTime(controller.World));
		}

		internal JObject[] DecorItemsOf(SiteData.Cell cell)
		{
			// A missing hex, decor or items entry, or a non-array items entry, gives an empty
			// result, and non-object items are dropped.
			JArray items = WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray();
			return items.OfType<JObject>().ToArray();
		}

		internal bool IsBarePlot(SiteData.Cell c)
		{
			// A bare plot is included, bare-plantable, free of pasture, infrastructure and
			// canopies, and lies outside exclusions of its paved cell at both offsets tested.
			return !c.excluded && SoilValue.BarePlantable(c) && c.pasture == null && c.infrastructure.Count == 0 && c.canopies.Count == 0
				&& !CrownSpace.InsideExclusion(Decor.PavedCell(controller.World, site, c, null), 0d, 0d, false)
				&& !CrownSpace.InsideExclusion(Decor.PavedCell(controller.World, site, c, null), -1.4, 0.9, false);
		}

		internal SiteData.Cell FreeNeighbourOf(SiteData.Cell hex)
		{
			// Returns the first neighbour that exists in the site, is a bare plot, is not in ring,
			// and lies outside the HexSelection.Brush of area with 2; otherwise it returns null.
			return hex.neighbors
				.Select(n =>
				{
					SiteData.Cell found;
					if (!site.CellsByIndex.TryGetValue(n, out found))
					{
						return null;
					}
					return found;
				})
				.FirstOrDefault(c => c != null && IsBarePlot(c) && !ring.Contains(c)
					&& HexSelection.Brush(area, 2, site).All(a => a.index != c.index));
		}

		internal bool HasFreeNeighbour(SiteData.Cell c)
		{
			return FreeNeighbourOf(c) != null;
		}

		internal bool CanGrowBeside(SiteData.Cell c)
		{
			return FreeNeighbourOf(c) != null;
		}

		internal bool InCatalog(string id)
		{
			return controller.Catalog?.Get(id) != null;
		}

		internal bool SoilLevelsReady()
		{
			// Ready only when soil4 reads level 4 and soil3 level 3 at the current rule time.
			return LevelOf(soil4) == 4 && LevelOf(soil3) == 3;
		}

		internal void CheckSprays(string id, SiteData.Cell cell, long n, string step)
		{
			string name = id + " draws a spray per flower " + step;
			int drawn = view.Decor.SpraysDrawnOf(cell.index, n);
			// A look without a model is skipped rather than failed. A negative drawn count means
			// the model is not drawn and fails the check; otherwise sprays must equal blooms.
			if (DecorLooks.LookOf(id).Model == null)
			{
				test.Skip(name, "its look has no model");
				return;
			}
			if (drawn < 0)
			{
				test.Check(false, name + " (its model is not drawn)");
				return;
			}
			int wanted = view.Decor.BloomsOf(cell.index, n);
			test.Check(drawn == wanted, string.Format("{0} ({1} drawn, {2} wanted)", name, drawn, wanted));
		}

		internal void Aim(float metres, float side, ref FlowerFrame frame)
		{
			test.AtEye(frame.bounds.center, Quaternion.Euler(0f, side, 0f) * frame.front, metres, frame.groundY);
		}

		/// <summary>How far away the item's tier size fills the given share of the view's height,
		/// the share a level of detail switches at.</summary>
		internal float TierDistance(float share, ref FlowerFrame frame)
		{
			float fov = test.bootstrap.CameraController.GetComponent<Camera>().fieldOfView;
			return frame.size / (2f * share * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad));
		}

		internal bool HasVersions(string id)
		{
			// Counts as having versions when VersionsHeld has the id or the view reports at least
			// two versions.
			return VersionsHeld.ContainsKey(id) || !(view.Decor.FlowerVersions(id) < 2);
		}

		internal IEnumerator ViewFlower(string label, SiteData.Cell cell, long n, bool tiers)
		{
			(Vector3 at, int heading)? drawn = view.Decor.DrawnAt(cell.index, n);
			// A flower that is not drawn fails once and ends the coroutine without moving the
			// camera.
			if (!drawn.HasValue)
			{
				test.Check(false, label + " is drawn");
				yield break;
			}
			(Vector3 at, int heading) = drawn.Value;
			FlowerFrame frame = default(FlowerFrame);
			// Without drawn bounds, a unit box at the drawn position is used.
			frame.bounds = view.Decor.DrawnBounds(cell.index, n, null) ?? new Bounds(at, Vector3.one);
			(float x, float z) = SiteFrame.FromUnity(at);
			frame.groundY = test.bootstrap.GroundY(x, z);
			// Front faces opposite the flower's heading, so views look at the side the flower
			// faces.
			frame.front = Quaternion.Euler(0f, heading + 180f, 0f) * Vector3.forward;

			(string side, float metres, float turn)[] views =
			{
				("front", 1f, 0f),
				("near", GrassStreakRows, 0f),
				("side", 1f, 90f),
				("back", 1f, 180f),
				("eye3", 3f, 0f),
				("eye8", 8f, 0f),
			};
			foreach ((string side, float metres, float turn) in views)
			{
				// Each view turns front by turn degrees about the vertical axis and looks from
				// metres away, and then waits 20 frames before checking.
				Aim(metres, turn, ref frame);
				yield return Frames(20);
				if (tiers && side == "front")
				{
					// Only the front view checks tiers, and it expects tier 0.
					test.Check(view.Decor.DrawnTierOf(cell.index, n) == 0,
						string.Format("{0} draws its close tier ({1} m, {2})", label, metres, view.Decor.DrawnTierOf(cell.index, n)));
				}
				LogPlace(label + " " + side, frame.bounds.center);
				yield return test.SaveWindow("flower-" + label + "-" + side);
			}
			if (!tiers)
			{
				yield break;
			}

			// The tier size must be set before the distances below are computed, because
			// TierDistance reads it from frame.
			frame.size = view.Decor.DrawnTierSize(cell.index, n);
			(string side, float metres, int tier)[] distances =
			{
				("play", 11f, -1),
				("play25", SkyDayTurnSeconds, -1),
				("tier1", TierDistance(0.06f, ref frame), 1),
				("tier2", TierDistance(0.005f, ref frame), 2),
			};
			foreach ((string side, float metres, int tier) in distances)
			{
				test.AimAt(frame.bounds.center, metres, Mathf.PI - Mathf.Atan2(frame.front.x, frame.front.z));
				yield return Frames(SwayMaskLayer);
				int shown = view.Decor.DrawnTierOf(cell.index, n);
				if (tier >= 0)
				{
					// Entries with tier -1 are only logged, not checked.
					test.Check(shown == tier, string.Format("{0} draws tier {1} ({2:0.#} m, {3})", label, tier, metres, shown));
				}
				else
				{
					Debug.Log(string.Format("SelfTest: {0} from {1:0.#} m draws tier {2}", label, metres, shown));
				}
				LogPlace(label + " " + side, frame.bounds.center);
				yield return test.SaveWindow("flower-" + label + "-" + side);
			}
		}
	}

	sealed class DecorStateScope
	{
		public WorldView view;
		public SiteData.Cell bare;

		/// <summary>
		/// Reads the decor state of item n on the bare cell.
		/// </summary>
		internal string StateOf(long n)
		{
			return view.Decor.StateOf(bare.index, n);
		}
	}

	sealed partial class CountScope
	{
		public long n;
	}
}
}
