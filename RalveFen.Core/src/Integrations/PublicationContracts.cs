/*
 * Defines the messages used with integrations: an event observed from a provider, a command to
 * publish a body to a discussion, and the result of a delivery. Length and required rules are
 * declared with DataAnnotations attributes and only take effect when a validator runs on the
 * records.
 */
namespace RalveFen.Core.Integrations;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// OriginOperationId is optional and has no validation attributes.
/// </summary>
public sealed record IntegrationEvent(
    [Required] Guid EventId,
    [Required, StringLength(32, MinimumLength = 1)] string Provider,
    [Required, StringLength(128, MinimumLength = 1)] string SourceId,
    [Required, StringLength(128, MinimumLength = 1)] string ExternalId,
    [Required, StringLength(32, MinimumLength = 1)] string Kind,
    [Required, StringLength(128, MinimumLength = 1)] string Revision,
    Guid? OriginOperationId,
    DateTimeOffset ObservedAt);

public sealed record PublishCommand(
    [Required] Guid OperationId,
    [Required, StringLength(32, MinimumLength = 1)] string Destination,
    [Required, StringLength(128, MinimumLength = 1)] string DiscussionId,
    string? ActorId,
    [Required, StringLength(16000, MinimumLength = 1)] string Body,
    long ExpectedRevision);

/// <summary>
/// TransientFailure is the first member, so it is the default value of an unset DeliveryState.
/// </summary>
public enum DeliveryState { TransientFailure, PermanentFailure, Accepted, Suppressed, Conflict }

/// <summary>
/// ExternalId and Revision are nullable and have no validation attributes.
/// </summary>
public sealed record DeliveryResult(
    [Required] DeliveryState State,
    string? ExternalId,
    string? Revision);
