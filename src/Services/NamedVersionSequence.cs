/*
 * Record that pairs a Family string with its list of Numbers and a Display string.
 */
using System.Collections.Generic;

namespace FCModHub.Services;

internal sealed record NamedVersionSequence(string Family, IReadOnlyList<int> Numbers, string Display);
