/*
 * Holds one page of comments for an article together with what the viewer may do and the closure,
 * hiding, guest and forum settings with their override values. Apart from the positional values,
 * only ForumSynchronized is computed, from the forum binding and the send and receive flags.
 */
using System;
using System.Collections.Generic;

namespace RalveFen.Core.Reading;

/// <summary>One paginated set of comments plus the viewer's capability flags.</summary>
public sealed record ReadingDiscussion(
    Guid ArticleId,
    bool Available,
    bool Closed,
    bool Hidden,
    int PolicyVersion,
    // Null local closure/hiding override means follow the global policy.
    bool? ClosedOverride,
    bool? HiddenOverride,
    IReadOnlyList<ReadingComment> Items,
    int Page,
    bool HasMore,
    Guid? Viewer = null,
    bool CanModerate = false,
    bool CanConfigure = false,
    string? Token = null,
    bool ForumBound = false,
    string? ForumUrl = null,
    bool ForumWriteEnabled = false,
    bool ReceiveFromForum = true,
    DateTimeOffset? ReceivedAt = null,
    string? ReceiveStatus = null,
    int LocalMaxCharacters = ReadingLocalCommentPolicy.StorageMaxCharacters,
    bool UseDiscussionHeading = false,
    bool GuestsEnabled = false,
    bool? GuestsOverride = null,
    string GuestPolicySource = "ustawienia globalne",
    bool ForumHistoryAvailable = true,
    bool GlobalReceiveFromForum = true,
    string ClosedPolicySource = "domyślne ustawienia RalveFena",
    string HiddenPolicySource = "domyślne ustawienia RalveFena",
    bool ReplyOnForumOnly = false,
    bool LocalCommentsEnabled = true,
    bool? SendToForum = null,
    bool IsForumTopic = false,
    bool CanChooseLocalOnly = false)
{
    /// <summary>
    /// Because ?? binds looser than &amp;&amp;, a non-null SendToForum decides on its own. When it
    /// is null, all three conditions must hold. With ForumBound true and SendToForum null,
    /// ReplyOnForumOnly true gives false. SendToForum false gives false even if both receive flags
    /// are true.
    /// </summary>
    public bool ForumSynchronized => ForumBound && (SendToForum ?? !ReplyOnForumOnly && GlobalReceiveFromForum && ReceiveFromForum);
}
