namespace RalveFen.Core.Integrations;

/// <summary>
/// Pending is the zero value, so a default-initialized state reads as Pending. Uncertain is an
/// outcome separate from both Confirmed and Rejected.
/// </summary>
public enum DeliveryState { Pending, Confirmed, Uncertain, Rejected }

public interface IDataSource<T>
{
    string SourceId { get; }
    Task<T> ReadAsync(CancellationToken ct);
}

/// <summary>Provider-neutral contract implemented by discussion publishers.</summary>
public interface IDiscussionAdapter
{
    Task<DeliveryResult> PublishAsync(PublishCommand command, CancellationToken ct);
}

/// <summary>Provider-neutral identity provisioning contract.</summary>
public interface IIdentityProvisioner
{
    Task<DeliveryResult> ProvisionAsync(Guid operationId, ExternalIdentity identity, CancellationToken ct);
}
