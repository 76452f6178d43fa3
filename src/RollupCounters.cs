/*
 * Holds a static string-to-int dictionary, null until some code assigns it.
 */
using System.Collections.Generic;

internal class RollupCounters
{
    internal static Dictionary<string, int> Counts;
}
