/*
 * Measures the globe's drawn outline against the screen and returns a pass flag with a readable
 * proof. The controller's outline is rescaled from viewport pixels to the layout's points, and its
 * centroid and mean radius are taken. Every rule is then tested on its own, collecting all
 * failures instead of stopping at the first. The rules are: the outline stays 6 points inside the
 * safe area, and the centre lies within 2 points of the screen centre. The card must also end 24
 * points left of the centre.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;

namespace Torlavex.Play
{
	/// <summary>The globe against the screen: the circle it draws around Earth sits where it has room, clear of the menu and the card.</summary>
	internal static class GlobeFitCheck
	{
		/// <summary>(pass, proof) over the director's current state: the ring's circle, the screen and the layout's own regions
		/// in the one unit.</summary>
		public static (bool, string) Run(GameDirector director, Hud hud)
		{
			var controller = director.GlobeInput;
			// Without a touch layout there is no screen size to compare with, so the check fails
			// at once.
			if (director.Interface.TouchFreeArea() is not (var screenSize, _, _))
			{
				return (false, "no touch layout on the globe");
			}
			float w = screenSize.x, h = screenSize.y;
			// For example, a 390-point-wide screen over a 1170-pixel viewport gives an x factor of
			// 1/3.
			var scale = new Vector2(w / controller.ViewportWidth, h / controller.ViewportHeight);

			// The layout's own screen in the app's points (safe area).
			var safe = InterfaceLayout.SafeInsets(director.Interface.Panel.scale);
			var area = Rect.MinMaxRect(safe.Left, safe.Top, w - safe.Right, h - safe.Bottom);

			var zones = new List<(string, Rect)>();
			if (hud?.TouchMenuBounds is Rect menu) { zones.Add(("Menu", menu)); }
			// The card that follows the selection is the other thing the globe may not cover.
			var card = director.Interface.CardBoxForTest.Item1;

			// The circle the ring draws, in the app's points.
			var (_, circleSize, outline) = controller.Outline();
			var outlinePoints = outline.Select(p => Vector2.Scale(p, scale)).ToList();
			var center = outlinePoints.Aggregate(Vector2.zero, (sum, p) => sum + p) / outlinePoints.Count;
			float radius = outlinePoints.Average(p => (p - center).magnitude);
			var failures = new List<string>();
			float slack = 6; // device points
			if (outlinePoints.Any(p => p.x < area.xMin + slack || p.x > area.xMax - slack || p.y < area.yMin + slack || p.y > area.yMax - slack))
			{
				failures.Add("outside the safe area");
			}
			if (Mathf.Abs(center.x - w / 2) > 2 || Mathf.Abs(center.y - h / 2) > 2)
			{
				failures.Add("not at the screen's centre");
			}
			// The circle does not pass under its own card.
			if (card.width > 0 && card.xMax > center.x - 24)
			{
				failures.Add($"the card {card} reaches the Earth's centre");
			}
			foreach (var (name, box) in zones)
			{
				// Distance from the centre to the nearest point of the box, zero inside it. For
				// example, centre (200, 400) and a box spanning x 0–100, y 0–120 gives dx 100 and
				// dy 280.
				float dx = Mathf.Max(box.xMin - center.x, 0f, center.x - box.xMax);
				float dy = Mathf.Max(box.yMin - center.y, 0f, center.y - box.yMax);
				if (Mathf.Sqrt(dx * dx + dy * dy) < radius + slack)
				{
					failures.Add($"over the {name} {box}");
				}
			}
			// circleSize is compared unscaled with fitSize. For example, a fit size of 600 needs
			// at least 582.
			if (controller.FitCircle is (_, float fitSize) && circleSize < fitSize * 0.97f)
			{
				failures.Add($"smaller than the free circle ({fitSize:0} px)");
			}
			// The size rule above is skipped when FitCircle is null, so a missing fit fails on its
			// own.
			if (controller.FitCircle is null)
			{
				failures.Add("no fit");
			}

			// Invariant culture keeps the numbers in the proof formatted the same on every device
			// locale.
			string proof = string.Format(CultureInfo.InvariantCulture, "Earth at ({0:0}, {1:0}) radius {2:0} pt; screen {3:0} × {4:0} pt, safe area {5}; {6}",
				center.x, center.y, radius, w, h, area, failures.Count == 0 ? "fits" : string.Join("; ", failures));
			return (failures.Count == 0, proof);
		}
	}
}
