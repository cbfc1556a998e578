/*
 * Holds one process-wide, settable list of long identifiers.
 */
using System.Collections.Generic;

namespace ZvitShared.Helpers
{
    public static class NaklMailHelper
    {
        public static List<long> recievedNaklList { get; set; } = new List<long>();
    }
}
