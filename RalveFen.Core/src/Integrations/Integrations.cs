/*
 * Integration contracts: a generic data source identified by SourceId, plus publishing and
 * identity provisioning calls that both report a DeliveryResult.
 */
namespace RalveFen.Core.Integrations;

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
