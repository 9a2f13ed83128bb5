/*
 * Immutable forum comment request; CommentId defaults to 0 and ExpectedHash to null.
 */
using System;

namespace RalveFen.Core.Reading;

public sealed record ReadingForumCommentInput(
    Guid OperationId,
    string Action,
    string Text = "",
    int CommentId = 0,
    string? ExpectedHash = null);
