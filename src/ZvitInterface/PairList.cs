/*
 * A serializable list of ZPair values; AddPair builds each pair from its two parts.
 */
using System;
using System.Collections.Generic;

namespace ZvitInterface
{
    /// <summary>
    /// A list of pairs.
    /// </summary>
    [Serializable]
    public class PairList<T1, T2> : List<ZPair<T1, T2>>
    {
        public void AddPair(T1 pe1, T2 pe2)
        {
            // Duplicate pairs are added again, since nothing checks the list first.
            Add(new ZPair<T1, T2>(pe1, pe2));
        }
    }
}
