/*
 * Immutable outcome of one comment operation: state, problem text and an optional comment id.
 */
using System;

namespace RalveFen.Core.Reading;

public sealed record ReadingCommentDelivery(
    Guid OperationId,
    string State,
    string Problem,
    int? CommentId,
    string? Text = null,
    string? Action = null);
