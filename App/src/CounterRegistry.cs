/*
 * Holds one shared static map from string keys to integer counts.
 */
using System.Collections.Generic;

internal class CounterRegistry
{
	/// <summary>
	/// Not initialized here, so it is null until code assigns it.
	/// </summary>
	internal static Dictionary<string, int> Counts;
}
