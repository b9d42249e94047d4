/*
 * Declares five immutable session message records, each a SessionItem subtype carrying its own
 * payload fields.
 */
using SynoVo.Core;

namespace SynoVo.Net;

public sealed record QualityItem(QualityProfile Profile, int MaxFps, ResolutionCap Resolution) : SessionItem;
/// <summary>
/// It has no fields, so record value equality makes every instance equal to every other.
/// </summary>
public sealed record KeyframeRequestItem() : SessionItem;
public sealed record StatusItem(string Text) : SessionItem;
public sealed record InputStatsItem(long Received, long Injected, long Failed, int LastError, string? Note) : SessionItem;
public sealed record InputReleaseItem() : SessionItem;
