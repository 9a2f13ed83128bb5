/*
 * Declares the enums that label game recording state: why a recording has a gap, how a session
 * changed or ended, a trade's status, which kind of price was seen, and the outcome of a terminal
 * capture request.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace RalveFen.Core.GameRecording;

public enum GameRecordingGapReason
{
    RecorderRestarted,
    GameLogContinuityLost,
    ObservationConflict
}

public enum GameSessionChange
{
    Started,
    ScopeChanged,
    Ended
}

public enum GameSessionEndReason
{
    ProcessExited,
    ProcessReplaced,
    EndedWhileRecorderStopped
}

public enum GameTradeStatus
{
    /// <summary>
    /// Unresolved is value 0, so an unset GameTradeStatus reads as Unresolved.
    /// </summary>
    Unresolved,
    Requested,
    Confirmed,
    Rejected
}

public enum GamePriceKind
{
    Unknown,
    TerminalOffer,
    ReferenceValue,
    TransactionQuote,
    RequestedAmount,
    SettledAmount,
    Fee,
    ExecutedUnitPrice
}

public enum GameTerminalCaptureResult
{
    Queued,
    Duplicate,
    NotCaptured,
    DeviceUnavailable,
    ConsentRequired,
    QueueFull,
    Rejected,
    Unavailable,
    Paused
}
