/*
 * Keeps two absolutely positioned rows stacked in one root and animates a swap between them. The
 * front row is offset down by Up and the waiting row right by Right. Swap flips Front at once. A
 * scheduled Step then moves, folds and veils each of the five cell columns on the timeline from
 * Turned, and restacks the rows through PlaceRows once column 0 passes its half-turn. Rest,
 * reached through Stop, Size or an unanimated swap, clears every per-cell style so the cells sit
 * only where PlaceRows put their rows.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // Two full-size inventory rows that trade places when you press the fold. Only
    // one needs input and shows at a time, so the parent sizes its grid from the
    // front row alone. Each swap keeps the row you were holding on, putting the rest
    // away: its cells arc off and the waiting cells fall into place behind them. Both
    // rows stay mid-button so the change reads as one object being turned over, not
    // two grids sliding past each other.
    public sealed class PouchRows
    {
        readonly VisualElement[] rows = new VisualElement[2];
        readonly string veilClass;
        /// <summary>
        /// Set once the mid-swap restack has happened, so Step runs PlaceRows once per swap and
        /// knows which offset each row's own translate currently holds.
        /// </summary>
        bool traded;
        /// <summary>
        /// Created on the first animated swap, then paused and resumed rather than created again.
        /// </summary>
        IVisualElementScheduledItem tick;

        public readonly VisualElement Root;
        public VisualElement Spinner;

        // A swap is staggered, because dumping a grid out apart at once is too much
        // for the player's eye to track. The middle row turns first and the edges
        // last, so the action reads as a wave running out either way.
        [Tune] public static float FlipSeconds = 0.20f;
        [Tune] public static float StaggerSeconds = 0.035f;
        /// <summary>
        /// Column 4 starts at zero and column 0 four staggers later, so the last flip ends here:
        /// with the defaults, 0.20 + 4 × 0.035 = 0.34 seconds, after which Step stops.
        /// </summary>
        public static float SwapSeconds => FlipSeconds + 4 * StaggerSeconds;

        /// <summary>
        /// Right and Up are the offsets PlaceRows gives the waiting and front rows; both stay zero
        /// until Size is called.
        /// </summary>
        public float Right { get; private set; }
        public float Up { get; private set; }

        // Which row is shown and takes input.
        public int Front { get; private set; }

        // State the UI records for tests, which cannot read the animation itself.
        public int UsesSeen = -1;
        public int ActiveSeen = -1;

        /// <summary>
        /// The rows start empty and cells are added to them from outside. Step animates only the
        /// first five children of each row, while Rest clears all of them.
        /// </summary>
        public PouchRows(VisualElement parent, string rootClass, string rowClass, string veilClass = null)
        {
            this.veilClass = veilClass;
            Root = new VisualElement { name = "pouch-rows", pickingMode = PickingMode.Ignore };
            Root.AddToClassList("pouch-rows");
            Root.AddToClassList(rootClass);

            for (int i = 0; i < 2; i++)
            {
                var row = new VisualElement { name = "pouch-row-" + (i + 1), pickingMode = PickingMode.Ignore };
                row.AddToClassList(rowClass);
                // Both rows are absolute at the same origin, so they overlap and only their
                // translate separates them.
                row.style.position = Position.Absolute;
                row.style.left = 0;
                row.style.top = 0;
                rows[i] = row;
                Root.Add(row);
            }

            parent.Add(Root);
        }

        public VisualElement Row(int index) => rows[index];

        // Slot ordering: the first five belong to the first row, and so on.
        public static int RowOf(int slotIndex) => slotIndex / 5;

        // A slot whose row is not the one in front.
        public bool Behind(int slotIndex) => RowOf(slotIndex) != Front;

        /// <summary>
        /// started doubles as the flag: -1 means idle, and any other value is the unscaledTime at
        /// which the current swap began.
        /// </summary>
        public bool Swapping => started >= 0f;
        float started = -1f;

        // Must agree with the grid's spacing, since the pair takes the grid's place
        // while the folded count reaches the edges of it.
        public void Size(float rowWidth, float height, float right, float up)
        {
            Right = right;
            Up = up;
            // The root grows by the offsets so both rows fit inside it: a 300 by 60 row with right
            // 12 and up 8 gives a 312 by 68 root.
            Root.style.width = rowWidth + right;
            Root.style.height = height + up;
            foreach (var row in rows)
            {
                row.style.width = rowWidth;
                row.style.height = height;
            }

            // Mid-swap, Step reads Right and Up every frame, so only a resting pair needs placing
            // again here.
            if (!Swapping) Rest();
        }

        public void Reset()
        {
            Front = 0;
            // Stop also ends any running swap and lays out row 0 in front immediately.
            Stop();
        }

        // Turns toward the row a held cell lives in. A mode whose cells all fit in one
        // row never trades.
        public void BringForward(int slotIndex)
        {
            if (Behind(slotIndex)) Swap();
        }

        public void Swap(bool animate = true)
        {
            // A running swap is first snapped to its end state, so a quick second press starts
            // from rest rather than mid-flip.
            if (Swapping) Stop();
            // Front flips before any animation, so Behind and input follow the new row at once
            // while the rows still sit where the old Front put them.
            Front = 1 - Front;

            // Without a panel the scheduler would not tick, so an unattached pair jumps straight
            // to the resting layout.
            if (!animate || Root.panel == null)
            {
                Rest();
                return;
            }

            // unscaledTime keeps the flip at its normal pace when the game's time scale is changed
            // or set to zero.
            started = Time.unscaledTime;
            traded = false;

            // Every(0) asks for Step on every scheduler update.
            tick ??= Root.schedule.Execute(Step).Every(0);
            tick.Resume();
            // Running Step now places the first frame straight away, so the rest layout never
            // flashes with the new Front.
            Step();
        }

        void Stop()
        {
            started = -1f;
            tick?.Pause();
            Rest();
        }

        void Rest()
        {
            PlaceRows(Front);
            foreach (var row in rows)
                for (int i = 0; i < row.childCount; i++)
                {
                    var cell = row[i];
                    // Null hands translate, scale and the veil back to the stylesheet, undoing
                    // everything Step and Shade set inline.
                    cell.style.translate = StyleKeyword.Null;
                    cell.style.scale = StyleKeyword.Null;
                    cell.RemoveFromClassList(ForwardClass);
                    var veil = VeilOf(cell);
                    if (veil != null)
                    {
                        veil.style.display = StyleKeyword.Null;
                        veil.style.opacity = StyleKeyword.Null;
                    }
                }

            if (Spinner != null) Spinner.style.rotate = StyleKeyword.Null;
        }

        // Which row shows, and where the other waits.
        public const string BackClass = "pouch-row-back";
        public const string ForwardClass = "pouch-cell-forward";

        void PlaceRows(int front)
        {
            var a = rows[front];
            var b = rows[1 - front];
            if (a.parent != Root) Root.Add(a);
            if (b.parent != Root) Root.Add(b);
            // SendToBack makes the waiting row Root's first child, so the front row draws over it.
            b.SendToBack();

            a.style.translate = new Translate(0, Up);
            b.style.translate = new Translate(Right, 0);

            a.RemoveFromClassList(BackClass);
            b.AddToClassList(BackClass);
        }

        // The veil inside a cell; null when no veil class is set.
        VisualElement VeilOf(VisualElement cell)
            => veilClass != null ? cell.Q(className: veilClass) : null;

        // How far one column has gone round, clamped and eased, so a column waits for
        // its turn and then settles gently rather than snapping there.
        static float Turned(int column, float elapsed)
        {
            // For example, with the defaults column 2 starts at 0.07 s; at elapsed 0.17 s it is
            // halfway through its 0.20 s flip, and SmoothStep maps that to 0.5.
            float started = (4 - column) * StaggerSeconds;
            // The Max avoids dividing by zero when FlipSeconds is tuned to 0, in which case a
            // column jumps to fully turned as soon as its start passes.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - started) / Mathf.Max(FlipSeconds, 0.001f)));
        }

        void Step()
        {
            if (!Swapping) return;
            float elapsed = Time.unscaledTime - started;
            if (elapsed >= SwapSeconds) { Stop(); return; }

            var front = rows[Front];
            var back = rows[1 - Front];
            // Column 0 starts last, so once it is halfway every other column is past its own half
            // too; with the defaults that happens at 0.14 + 0.10 = 0.24 seconds.
            float middle = Turned(0, elapsed);

            // Partway round the front row is edge on, so nothing is readable in it
            // and its successor is opened already mid-turn. That keeps the wave
            // running through and stops the pair from stalling at the centre.
            if (!traded && middle >= 0.5f) { traded = true; PlaceRows(Front); }

            // Each cell's translate below subtracts its row's current offset, so a cell lands at
            // open or shut on screen however the rows are stacked.
            var open = new Vector2(0, Up);
            var shut = new Vector2(Right, 0);
            // Before the trade, retiring cells past their half-turn are held at zero height; after
            // it they share column 0's fold, about 0.71 at middle 0.75.
            float widthAt = traded ? Mathf.Abs(Mathf.Cos(Mathf.PI * middle)) : 0f;

            // Both rows run their own column through the flip at once: the retiring
            // one arcs off, the one replacing it arcs on over it.
            for (int i = 0; i < 5; i++)
            {
                float turn = Turned(i, elapsed);
                // Height follows |cos(π·turn)|: full at 0, edge-on at 0.5 and full again at 1,
                // which makes the cell look turned over.
                float foreShare = Mathf.Abs(Mathf.Cos(Mathf.PI * turn));
                // A cell changes position only at its half-turn, while it is flat, so the jump is
                // never seen.
                bool past = turn >= 0.5f;

                if (i < back.childCount)
                {
                    var cell = back[i];
                    var from = traded ? shut : open;
                    Place(cell, (past ? shut : open) - from, past ? widthAt : foreShare);
                    // A retiring cell's veil darkens from 0 to 1 over the first half of its turn
                    // (0.6 at turn 0.3) and goes back to the stylesheet once the cell has crossed.
                    Shade(cell, past ? null : (float?)(turn * 2));
                }

                if (i < front.childCount)
                {
                    var cell = front[i];
                    var to = traded ? open : shut;
                    Place(cell, (past ? open : shut) - to, foreShare);
                    // A crossed cell of the incoming row carries ForwardClass only while that row
                    // still sits behind, until the trade restacks it on top.
                    cell.EnableInClassList(ForwardClass, past && !traded);
                    // Incoming veils clear from full at the half-turn to none at the end, for
                    // example 0.4 at turn 0.8.
                    Shade(cell, past ? (float?)((1 - turn) * 2) : null);
                }
            }

            if (Spinner != null)
                Spinner.style.rotate = new Rotate(180f * Mathf.SmoothStep(0f, 1f, elapsed / SwapSeconds));
        }

        static void Place(VisualElement cell, Vector2 offset, float height)
        {
            cell.style.translate = new Translate(offset.x, offset.y);
            // Only the vertical scale changes, so cells fold about a horizontal axis and keep
            // their width.
            cell.style.scale = new Scale(new Vector2(1, height));
        }

        // Shows a cell's veil at the given share, or hands it back to its stylesheet
        // when there is none. Cells without a veil are left alone.
        void Shade(VisualElement cell, float? share)
        {
            var veil = VeilOf(cell);
            if (veil == null) return;

            if (share == null)
            {
                veil.style.display = StyleKeyword.Null;
                veil.style.opacity = StyleKeyword.Null;
                return;
            }

            veil.style.display = DisplayStyle.Flex;
            // display is forced to Flex so that a veil hidden by its stylesheet still shows during
            // the flip.
            veil.style.opacity = Mathf.Clamp01((float)share);
        }
    }
}
