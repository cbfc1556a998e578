/*
 * A serializable generic pair whose two values are set in the constructor and can be reassigned
 * later.
 */
using System;

namespace ZvitInterface
{
    /// <summary>
    /// Two values kept together.
    /// </summary>
    [Serializable]
    public class ZPair<T1, T2>
    {
        public ZPair(T1 pe1, T2 pe2)
        {
            PE1 = pe1;
            PE2 = pe2;
        }

        public T1 PE1 { get; set; }
        public T2 PE2 { get; set; }
    }
}
