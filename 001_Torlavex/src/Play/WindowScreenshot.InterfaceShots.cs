/*
 * Nested helpers for a scripted capture run. Each helper changes game state (ground-cover
 * strength, HUD panels, highlight flags, camera pose or the simulated mouse position), waits a few
 * frames so the change is drawn, then reads the frame with CanvasShot and writes a PNG into its
 * output folder. Every capture waits for end of frame before reading and destroys the texture
 * right after encoding it. ForestFloorShots and HighlightShots save paired images of one view,
 * while GoatShots only steers the camera around a moving goat. PanelShots and InterfaceShots also
 * supply the HUD and controller queries used as waits and PASS/FAIL checks, and
 * InterfaceShots.Finish restores saved settings, writes log.txt and quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
	public sealed partial class WindowScreenshot : MonoBehaviour
	{
		private sealed partial class ForestFloorShots
		{
			/// <summary>
			/// Writes name-before.png with forest-floor strength 0 and then name-after.png with
			/// strength 1, and adds one log entry once both are saved. Strength is left at 1 when
			/// it returns.
			/// </summary>
			internal IEnumerator CaptureBeforeAfter(string name)
			{
				foreach ((string suffix, float strength) in new[] { ("before", 0f), ("after", 1f) })
				{
					Ground.ForestFloor.Strength = strength;
					// Four plain frames let the new strength reach the ground before the
					// end-of-frame read.
					for (int i = 0; i < 4; i++) yield return null;
					yield return new WaitForEndOfFrame();
					Texture2D shot = CanvasShot();
					File.WriteAllBytes(Path.Combine(output, name + "-" + suffix + ".png"), shot.EncodeToPNG());
					UnityEngine.Object.Destroy(shot);
				}
				log.Add(name + ": saved");
			}

			/// <summary>
			/// Only the second to fourth tuple values go to Frame. A second value above 500 gets an
			/// 8-second realtime wait instead of 5, so the camera has longer to settle before the
			/// before/after pair.
			/// </summary>
			internal IEnumerator FrameAndCapture((string, float, float, float) view, string label)
			{
				bootstrap.CameraController.Frame(target, view.Item2, view.Item3, view.Item4);
				yield return new WaitForSecondsRealtime(view.Item2 > 500f ? 8f : 5f);
				yield return CaptureBeforeAfter(label);
			}
		}

		/// <summary>
		/// Camera placement for goat shots: Follow recomputes eye and look from the goat's current
		/// position and applies them, so calling it every frame keeps the goat framed while it
		/// moves.
		/// </summary>
		private sealed class GoatShots
		{
			/// <summary>
			/// Entries are matched by name on Item1.
			/// </summary>
			public (string, float, float)[] known;
			public SiteBootstrap bootstrap;
			public Vector3 eye;
			public Vector3 look;
			public Vector2 towardSun;
			public Vector2 facing;
			public Vector2 at;

			/// <summary>
			/// True when no entry has this name, including when known is empty.
			/// </summary>
			internal bool IsUnknown(string n) => known.All(g => g.Item1 != n);

			/// <summary>
			/// First throws when no entry matches, so call this only after IsUnknown returns false.
			/// </summary>
			internal (string, float, float) Known(string n) => known.First(g => g.Item1 == n);

			/// <summary>
			/// Lifts a site-plane point onto the ground: site x and the second site coordinate
			/// become Unity x and z, and the height comes from GroundY.
			/// </summary>
			internal Vector3 OnGround(Vector2 p) => SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.y), p.y);

			internal void ApplyCamera()
			{
				Camera main = Camera.main;
				if (main != null)
				{
					main.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(look - eye, Vector3.up));
				}
			}

			/// <summary>
			/// Besides placing the camera, this accumulates three measurements across calls: the
			/// greatest height of the goat root above the ground, the body bone's height on the
			/// first call that sees it, and its lowest height. bodyFirst is written only while it
			/// is NaN, so the caller seeds it with NaN. bodyLowest only ever decreases, so it must
			/// start high.
			/// </summary>
			internal void Follow(string shot, Transform goat, Transform bodyBone, ref float lift, ref float bodyFirst, ref float bodyLowest)
			{
				Vector3 position = goat.position;
				(float x, float z) = SiteFrame.FromUnity(position);
				float ground = bootstrap.GroundY(x, z);
				lift = Mathf.Max(lift, position.y - ground);
				if (bodyBone != null)
				{
					if (float.IsNaN(bodyFirst))
					{
						bodyFirst = bodyBone.position.y - ground;
					}
					bodyLowest = Mathf.Min(bodyLowest, bodyBone.position.y - ground);
				}
				(float hx, float hz) = SiteFrame.FromUnity(position);
				Vector2 here = new Vector2(hx, hz);
				// Camera offsets are multiples of towardSun and facing. For example, "close" sits
				// 4 towardSun plus 1.2 facing from the goat, 0.9 above the ground at that spot,
				// and aims 0.45 above the goat root.
				if (shot == "close")
				{
					Vector2 from = here + towardSun * 4f + facing * 1.2f;
					eye = SiteFrame.ToUnity(from.x, bootstrap.GroundY(from.x, from.y) + 0.9f, from.y);
					look = position + Vector3.up * 0.45f;
				}
				else if (shot == "low")
				{
					Vector2 from = here + towardSun * 3f;
					eye = SiteFrame.ToUnity(from.x, bootstrap.GroundY(from.x, from.y) + 0.3f, from.y);
					look = SiteFrame.ToUnity(here.x, bootstrap.GroundY(here.x, here.y) + 0.45f, here.y);
				}
				else if (shot == "quarter")
				{
					Vector2 from = here + towardSun * 2.6f + facing * 2.6f;
					eye = SiteFrame.ToUnity(from.x, bootstrap.GroundY(from.x, from.y) + 0.9f, from.y);
					look = position + Vector3.up * 0.45f;
				}
				else if (shot == "top")
				{
					// The top view is based on the goat's height rather than the ground, so it
					// stays 5 above the goat even on a slope.
					Vector2 from = here - facing * 0.6f;
					eye = SiteFrame.ToUnity(from.x, position.y + 5f, from.y);
					look = position + Vector3.up * 0.4f;
				}
				else
				{
					// Any other shot name is a wide view anchored at the fixed point at rather
					// than at the goat: 30 towardSun from there and 13 above the ground, still
					// aiming at the goat.
					Vector2 from = at + towardSun * 30f;
					eye = SiteFrame.ToUnity(from.x, bootstrap.GroundY(from.x, from.y) + 13f, from.y);
					look = position + Vector3.up * 0.4f;
				}
				ApplyCamera();
			}
		}

		private sealed class PanelShots
		{
			public Hud hud;
			public string output;
			public StringBuilder checks;

			/// <summary>
			/// ForceRefresh, then StepsBefore frames and half a realtime second, so the refreshed
			/// HUD is laid out and drawn before the end-of-frame read. Realtime waits are not
			/// affected by Time.timeScale.
			/// </summary>
			internal IEnumerator Capture(string name)
			{
				hud.ForceRefresh();
				for (int i = 0; i < StepsBefore; i++) yield return null;
				yield return new WaitForSecondsRealtime(0.5f);
				yield return new WaitForEndOfFrame();
				Texture2D shot = CanvasShot();
				File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
				UnityEngine.Object.Destroy(shot);
				Debug.Log("Window capture: graphics/" + name + ".png");
			}

			/// <summary>
			/// Moves the simulated mouse onto an element's centre and holds it there for the given
			/// number of frames. It does nothing if the element, mouse or panel is missing.
			/// </summary>
			internal IEnumerator HoverOver(VisualElement target, int frames)
			{
				if (target == null || Mouse.current == null || hud.InterfaceRoot.panel == null)
				{
					yield break;
				}
				Vector2 center = target.worldBound.center;
				// Panel-to-screen ratio. The first guess is the centre times this ratio, then four
				// correction passes map the guess back into panel space and add the scaled
				// remaining error. This absorbs panel offsets that a plain scale misses.
				float scale = Screen.width / Mathf.Max(1f, hud.InterfaceRoot.worldBound.width);
				Vector2 screen = center * scale;
				for (int d = 0; d < 4; d++)
				{
					screen += (center - RuntimePanelUtils.ScreenToPanel(hud.InterfaceRoot.panel, screen)) * scale;
				}
				for (int i = 0; i < frames; i++)
				{
					// Panel and ScreenToPanel use a top-left origin, while the Input System mouse
					// position counts y from the bottom, hence the flip. The position is written
					// again every frame so the hover holds.
					InputState.Change(Mouse.current.position, new Vector2(screen.x, Screen.height - screen.y));
					yield return null;
				}
			}

			internal void SetGraphicsPanel(bool v) => hud.GraphicsPanelOpen = v;

			internal void SetInterfacePanel(bool v) => hud.InterfacePanelOpen = v;

			internal void SetAnimalsPanel(bool v) => hud.AnimalsPanelOpen = v;

			internal void SetResetPanel(bool v) => hud.ResetPanelOpen = v;

			internal void SetPlayerPanel(bool v) => hud.PlayerPanelOpen = v;

			internal void SetGameplayPanel(bool v) => hud.GameplayPanelOpen = v;

			/// <summary>
			/// Each result goes both to the checks text and to the Unity log, as a line starting
			/// with PASS or FAIL.
			/// </summary>
			internal void Check(bool passed, string what)
			{
				checks.AppendLine((passed ? "PASS" : "FAIL") + " " + what);
				Debug.Log("Window capture: " + (passed ? "PASS" : "FAIL") + " " + what);
			}

			internal void ToggleInterfacePanel(bool v) => hud.InterfacePanelOpen = v;

			internal void ToggleAnimalsPanel(bool v) => hud.AnimalsPanelOpen = v;

			internal void ToggleResetPanel(bool v) => hud.ResetPanelOpen = v;

			internal void TogglePlayerPanel(bool v) => hud.PlayerPanelOpen = v;

			internal void ToggleGameplayPanel(bool v) => hud.GameplayPanelOpen = v;
		}

		private sealed class HighlightShots
		{
			public List<UIDocument> documents;
			public SiteAnimals animals;
			public Hud hud;
			public Camera camera;
			public string output;
			public List<string> views;
			public SiteBootstrap bootstrap;
			public Vector3 anchor;
			public Vector3 farEye;
			public Vector3 farAim;

			/// <summary>
			/// DisplayStyle.None takes every document root out of layout and rendering, not just
			/// out of sight.
			/// </summary>
			internal void ShowDocuments(bool shown)
			{
				foreach (UIDocument document in documents)
				{
					document.rootVisualElement.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
				}
			}

			internal Vector3 DogPosition() => animals.Dog.Root.transform.position;

			internal List<Vector3> ChickenPositions() => animals.Chickens
				.Where(c => c.Root.activeInHierarchy)
				.Select(c => c.Root.transform.position)
				.ToList();

			/// <summary>
			/// Puts the camera distance units from to, horizontally in the direction of from, at
			/// height units above the higher of that spot and the ground there. For example, to
			/// (0,0,0), from (10,5,0) and distance 7 give spot (7,0,0). If from is straight above
			/// to, the offset falls back to Vector3.back.
			/// </summary>
			internal Vector3 Behind(Vector3 from, Vector3 to, float distance, float height)
			{
				Vector3 flat = new Vector3(from.x - to.x, 0f, from.z - to.z);
				Vector3 away = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.back;
				Vector3 spot = to + away * distance;
				(float x, float z) = SiteFrame.FromUnity(spot);
				return new Vector3(spot.x, Mathf.Max(spot.y, bootstrap.GroundY(x, z)) + height, spot.z);
			}

			internal float AnchorDistance(Vector3 g) => Vector3.Distance(g, anchor);

			internal float NearestDistance(Vector3 g) => Vector3.Distance(g, anchor);

			internal bool InView(Vector3 p)
			{
				Vector3 viewport = camera.WorldToViewportPoint(p);
				// Visible means in front of the camera (z > 0) and inside a viewport margin on
				// every side.
				return viewport.z > 0f && viewport.x > FlatEnough && viewport.x < 0.96f && viewport.y > FlatEnough && viewport.y < 0.96f;
			}

			internal (Vector3, Vector3) FarPose() => (farEye, farAim);

			internal (Vector3, Vector3) ReturnPose() => (farEye, farAim);

			internal (Vector3, Vector3) DogPose() => (Behind(farEye, DogPosition(), 7f, 2.5f), DogPosition() + Vector3.up * 0.3f);

			internal (Vector3, Vector3) ChickenPose()
			{
				List<Vector3> chickens = ChickenPositions();
				// Picks the chicken with the most active chickens within 6 units, counting itself.
				// Ties go to the later one in list order. Last throws if no chicken is active.
				Vector3 busiest = chickens.OrderBy(c => chickens.Count(o => Vector3.Distance(o, c) < 6f)).Last();
				return (Behind(farEye, busiest, 8f, 2.5f), busiest + Vector3.up * 0.2f);
			}

			internal (Vector3, Vector3) GoatPose()
			{
				// Frames the goat nearest to anchor.
				Vector3 goat = GoatHighlights().OrderBy(GoatDistance).First();
				return (Behind(farEye, goat, 10f, 3f), goat + Vector3.up * 0.4f);
			}

			internal float GoatDistance(Vector3 g) => Vector3.Distance(g, anchor);

			/// <summary>
			/// Takes an on image and then an off image of the same view, with both the animal
			/// highlight and the dev panel following the pass. UI documents are hidden in both
			/// passes unless withPanel is set, and even then only the on pass shows them. After the
			/// loop the highlight is off and the documents are hidden.
			/// </summary>
			internal IEnumerator Capture(string name, System.Func<(Vector3, Vector3)> pose, bool withPanel = false)
			{
				foreach (bool on in new[] { true, false })
				{
					hud.SetHighlightAnimalsForTest(on);
					hud.DevPanelOpen = withPanel && on;
					ShowDocuments(withPanel && on);
					(Vector3 eye, Vector3 aim) = pose();
					camera.transform.position = eye;
					camera.transform.LookAt(aim);
					for (int i = 0; i < StepsBefore; i++) yield return null;
					(eye, aim) = pose();
					camera.transform.position = eye;
					camera.transform.LookAt(aim);
					yield return null;
					yield return new WaitForEndOfFrame();
					Texture2D shot = CanvasShot();
					string file = name + (on ? "-on" : "-off") + ".png";
					File.WriteAllBytes(Path.Combine(output, file), shot.EncodeToPNG());
					if (on)
					{
						// Maps camera pixels to image pixels. For example, a 1920-pixel camera and
						// a 3840-pixel shot give a scale of 2. The y value is flipped because
						// screen points count from the bottom and image rows from the top.
						float scale = (float)shot.width / Mathf.Max(1, camera.pixelWidth);
						string OnScreen(Vector3 p)
						{
							Vector3 point = camera.WorldToScreenPoint(p);
							return string.Format(CultureInfo.InvariantCulture, "[{0:0}, {1:0}, {2:0.0}]", point.x * scale, shot.height - point.y * scale, point.z);
						}
						// Only the on pass records a view entry. Invariant culture keeps the
						// decimal points as '.', and the doubled braces produce literal braces
						// around each entry.
						views.Add(string.Format(CultureInfo.InvariantCulture,
							"  {{\"name\": \"{0}\", \"distance\": {1:0.0}, \"height\": {2:0.0}, \"fov\": {3:0}, \"bridge\": {4}, \"goats\": [{5}], \"chickens\": [{6}]}}",
							name, Vector3.Distance(eye, aim), eye.y - aim.y, camera.fieldOfView, OnScreen(DogPosition()),
							string.Join(", ", GoatHighlights().Select(OnScreen)),
							string.Join(", ", ChickenPositions().Select(OnScreen))));
					}
					UnityEngine.Object.Destroy(shot);
					Debug.Log("Highlight capture: highlight/" + file);
				}
			}
		}

		private sealed class PlainShots
		{
			public Hud hud;
			public string output;

			/// <summary>
			/// A lighter capture: three frames and then end of frame, with no extra realtime wait.
			/// </summary>
			internal IEnumerator Capture(string name)
			{
				hud.ForceRefresh();
				for (int i = 0; i < 3; i++) yield return null;
				yield return new WaitForEndOfFrame();
				Texture2D shot = CanvasShot();
				File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
				UnityEngine.Object.Destroy(shot);
			}
		}

		private sealed class InterfaceShots
		{
			public SiteController controller;
			public Hud hud;
			public string output;
			public List<string> log;
			public SiteData site;
			public SiteData.Cell hex;
			public PouchSlotView slot;
			public GameDirector director;
			public bool debugSaved;
			public string clipboardSaved;

			internal JToken HexOf(SiteData.Cell cell) => WorldCells.Hex(controller.World, cell.index);

			internal List<PouchSlotView> Pouch() => SiteViewModel.Build(controller).Pouch;

			/// <summary>
			/// The realtime wait lets queued changes play out, whatever Time.timeScale is.
			/// </summary>
			internal IEnumerator Settle(float seconds = 1.2f)
			{
				hud.ForceRefresh();
				yield return new WaitForSecondsRealtime(seconds);
			}

			/// <summary>
			/// Saves the frame and logs a line with the debug info flag, the debug strip's bounds
			/// and text or "(closed)", the toolbar bounds (blank if the toolbar is absent), and
			/// each pouch slot's species or "empty".
			/// </summary>
			internal IEnumerator Shot(string name, string note)
			{
				hud.ForceRefresh();
				for (int i = 0; i < 3; i++) yield return null;
				yield return new WaitForEndOfFrame();
				Texture2D target = CanvasShot();
				File.WriteAllBytes(Path.Combine(output, name + ".png"), target.EncodeToPNG());
				UnityEngine.Object.Destroy(target);
				string line = name + ": " + note + " | debug info " + DebugInfo.Shown
					+ " | strip " + (hud.DebugStripShown
					? hud.DebugStrip.worldBound + " \"" + hud.DebugStripText + "\""
					: "(closed)")
					+ " | toolbar " + hud.InterfaceRoot.Q(null, "toolbar")?.worldBound
					+ " | pouch " + string.Join(", ", Pouch().Select(p => p.SlotId + "=" + (p.Species ?? "empty")));
				log.Add(line);
				Debug.Log("Interface capture: " + line);
			}

			/// <summary>
			/// An unknown species yields null, which does not equal false, so it counts as not
			/// passing.
			/// </summary>
			internal bool IsNotGroundCover(string s) => controller.Catalog.Get(s)?.isGroundCover == false;

			/// <summary>
			/// A cell counts as clear only when it is bare and plantable, with no pasture,
			/// infrastructure, canopies or residents, and is not a post.
			/// </summary>
			internal bool IsClear(SiteData.Cell cell) =>
				SoilValue.BarePlantable(cell) && cell.pasture == null
				&& (cell.infrastructure == null || cell.infrastructure.Count == 0)
				&& (cell.canopies == null || cell.canopies.Count == 0)
				&& SiteRules.Residents(HexOf(cell)).Count == 0
				&& !controller.IsPost(cell.index);

			/// <summary>
			/// At least seven cells of the radius-1 brush around the cell must pass IsClear.
			/// </summary>
			internal bool IsClearPatch(SiteData.Cell cell) => HexSelection.Brush(cell, 1, site).Count(IsClear) >= 7;

			internal bool IsOtherClear(SiteData.Cell c) => !ReferenceEquals(c, hex) && IsClear(c);

			internal void Plant(SiteData.Cell cell, string species)
			{
				controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "random" }, null, true);
			}

			internal bool NothingPending() => controller.Session.Pending.Count == 0;

			internal bool QueueEmpty() => controller.Session.Pending.Count == 0;

			/// <summary>
			/// Returns null when the slot container is missing or index is past the last pouch
			/// card.
			/// </summary>
			internal Button PouchCard(int index)
			{
				VisualElement slots = hud.InterfaceRoot.Q(null, "inventory-slots");
				if (slots == null)
				{
					return null;
				}
				return slots.Query<Button>(null, "pouch-card").ToList().ElementAtOrDefault(index);
			}

			/// <summary>
			/// Finds the inventory row whose label shows the catalog display name of the species.
			/// Returns null if no row matches.
			/// </summary>
			internal Button InventoryButton(string species)
			{
				string name = controller.Catalog.Name(species);
				VisualElement row = hud.InterfaceRoot.Query(null, "inventory-row").ToList()
					.FirstOrDefault(r => r.Query<Label>().ToList().Any(l => l.text == name));
				return row?.Q<Button>(null, "inventory-button");
			}

			/// <summary>
			/// With no submissions pending, a slot that has disappeared also counts as emptied,
			/// because the null lookup gives a null species.
			/// </summary>
			internal bool SlotEmptied() =>
				controller.Session.Pending.Count == 0 && Pouch().FirstOrDefault(IsSlot)?.Species == null;

			internal bool IsSlot(PouchSlotView p) => p.SlotId == slot.SlotId;

			internal bool MatchesSlot(PouchSlotView p) => p.SlotId == slot.SlotId;

			/// <summary>
			/// Compares against the species that the stored slot view held, so slot must be
			/// captured before the slot is emptied.
			/// </summary>
			internal bool SlotRefilled() =>
				controller.Session.Pending.Count == 0 && Pouch().FirstOrDefault(IsRefilledSlot)?.Species == slot.Species;

			internal bool IsRefilledSlot(PouchSlotView p) => p.SlotId == slot.SlotId;

			/// <summary>
			/// Home means no current director target, no travel and no active cover.
			/// </summary>
			internal bool AtHome() => director.Current == default && !director.Traveling && !director.Cover.Active;

			/// <summary>
			/// Restores the debug preference and clipboard saved earlier (an empty string if none
			/// was saved), writes the accumulated log, and only then quits with exit code 0.
			/// </summary>
			internal void Finish()
			{
				hud.CloseDialogsForTest();
				DebugInfo.Preference = debugSaved;
				GUIUtility.systemCopyBuffer = clipboardSaved ?? "";
				File.WriteAllLines(Path.Combine(output, "log.txt"), log);
				Application.Quit(0);
			}
		}
	}
}
