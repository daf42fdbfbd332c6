/*
 * How far a paying job is held up by missing materials: the items it cannot pay for (settled
 * shortages and pending items that stay unpaid), the pending items that are paid, and which
 * pending items those unpaid ones are.
 */
using System.Collections.Generic;

namespace Torlavex.Play
{
    public struct JobStall
    {
        /// <summary>No stall: every item is paid.</summary>
        public static readonly JobStall None = new JobStall();

        public int Unpaid;
        public int PendingPaid;
        /// <summary>The pending item indexes left unpaid; null when none.</summary>
        public HashSet<int> UnpaidPending;

        /// <summary>Stalled: some item is unpaid and no pending item is paid, so nothing moves on.</summary>
        public bool Stalled => Unpaid > 0 && PendingPaid <= 0;

        /// <summary>Whether the stall leaves this item unpaid.</summary>
        public bool Unpays(int item) => UnpaidPending != null && UnpaidPending.Contains(item);
    }
}
