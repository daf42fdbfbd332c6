/*
 * Hands out take indices in shuffled rounds, so every take plays once per round and, when there is
 * more than one take, no take plays twice in a row across a round boundary.
 */
namespace Torlavex.Live
{
    public sealed class TakeOrder
    {
        readonly System.Random dice;
        readonly int[] order;
        int next;

        public TakeOrder(int takes, int seed)
        {
            dice = new System.Random(seed);
            order = new int[takes];
            for (int i = 0; i < takes; i++) order[i] = i;
            // Starting at the end forces a shuffle on the first Next; takes must be at least one.
            next = takes;
        }

        public int Next()
        {
            if (next == order.Length)
            {
                var last = order[order.Length - 1];
                for (int i = order.Length - 1; i > 0; i--)
                {
                    int j = dice.Next(i + 1);
                    (order[i], order[j]) = (order[j], order[i]);
                }
                // Swaps away a repeat of the previous round's last take; with a single take it
                // always repeats.
                if (order[0] == last && order.Length > 1)
                {
                    int j = 1 + dice.Next(order.Length - 1);
                    (order[0], order[j]) = (order[j], order[0]);
                }
                next = 0;
            }
            return order[next++];
        }
    }
}
