/*
 * Pairs an optional version Guid with the rule values it goes with.
 */
using System;

namespace RalveFen.Core.Reading;

public sealed record ReadingSourceRuleInput(Guid? Version, ReadingSourceRuleValues Values);
