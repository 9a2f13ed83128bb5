/*
 * Immutable comment request: an Action keyed by Guid, with optional Text, Version and reply-target
 * Guid.
 */
using System;

namespace RalveFen.Core.Reading;

public sealed record ReadingCommentCommand(
    Guid Id,
    string Action,
    string Text = "",
    int Version = 0,
    Guid? ReplyToId = null);
