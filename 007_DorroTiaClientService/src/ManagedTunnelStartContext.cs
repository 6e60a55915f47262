/*
 * Bundles what is needed to start one managed tunnel, and on construction checks that the pieces
 * belong together: binding session, client address, traffic admission, access-protection grant and
 * replication budgets. Admission and budgets are resolved on each read. As a result, a context
 * tied to a tunnel operation, or to a binding whose budget was sealed later, reports the newer
 * value. ForOperation makes such a tied copy by rerunning the constructor and its checks.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Client.Service;

internal sealed class ManagedTunnelStartContext
{
	private readonly AccountTrafficAdmission? initialTrafficAdmission;
	private readonly FinalReplicationBudget? initialReplicationBudget;
	private readonly AppliedReplicationBudget? initialAppliedReplicationBudget;

	internal ManagedTunnelStartContext(
		string localIdentityId,
		ManagedTunnelBinding binding,
		IReadOnlyList<string>? selectedApplications = null,
		ActivePolicyBinding? boundPolicy = null,
		AccountTrafficAdmission? trafficAdmission = null,
		AccessProtectionLease? accessProtection = null,
		FinalReplicationBudget? replicationBudget = null,
		AppliedReplicationBudget? appliedReplicationBudget = null,
		SessionMtuStartup? mtuStartup = null)
	{
		ArgumentNullException.ThrowIfNull(localIdentityId);
		Binding = binding ?? throw new ArgumentNullException(nameof(binding));
		LocalIdentityId = localIdentityId;
		// Copied to an array, so later changes to the caller's list are not seen. A bound policy
		// and an explicit application selection cannot both be given.
		SelectedApplications = (selectedApplications ?? [])
			.ToArray();
		if (boundPolicy is not null && SelectedApplications.Count > 0)
			throw new ArgumentException("SELECTION_AUTHORITY_CONFLICT");
		BoundPolicy = boundPolicy;
		if (trafficAdmission is not null &&
			(!trafficAdmission.IsValid() ||
			 trafficAdmission.SessionId != binding.SessionId))
		{
			throw new ArgumentException("RESOURCE_UNAVAILABLE");
		}
		initialTrafficAdmission = trafficAdmission;
		// A grant is paired by session id and by the client address in its ToString form.
		if (accessProtection?.CurrentGrant is { } protectionGrant &&
			(protectionGrant.SessionId != binding.SessionId ||
			 protectionGrant.ClientIPv4 != binding.ClientAddress.ToString()))
		{
			throw new ArgumentException("ACCESS_ADMISSION_PAIRING_INVALID");
		}
		AccessProtection = accessProtection;
		MtuStartup = mtuStartup;
		// Either budget needs a current grant marked for outer replication; only the final budget
		// is validated inside this check.
		if (replicationBudget is not null || appliedReplicationBudget is not null)
		{
			replicationBudget?.Validate();
			if (accessProtection is null ||
				accessProtection.CurrentGrant?.IsOuterReplication != true ||
				!accessProtection.IsCurrent)
			{
				throw new ArgumentException(
					"REPLICATION_BUDGET_REQUIRES_CURRENT_GRANT");
			}
		}
		appliedReplicationBudget?.Validate(binding.SessionId);
		initialAppliedReplicationBudget = appliedReplicationBudget;
		// When an applied budget is given, the stored final budget is its uplink for this session,
		// and any separately passed final budget is dropped.
		initialReplicationBudget = appliedReplicationBudget is null
			? replicationBudget
			: appliedReplicationBudget.Uplink(binding.SessionId);
	}

	internal SessionMtuStartup? MtuStartup
	{
		get;
	}

	internal string LocalIdentityId
	{
		get;
	}

	internal ManagedTunnelBinding Binding
	{
		get;
	}

	internal IReadOnlyList<string> SelectedApplications
	{
		get;
	}

	internal ActivePolicyBinding? BoundPolicy
	{
		get;
	}

	/// <summary>
	/// An operation that uses the user session supplies its current admission instead of the one
	/// given at construction.
	/// </summary>
	internal AccountTrafficAdmission? TrafficAdmission =>
		NativeOperation is { UsesUserSession: true } operation
			? operation.CurrentTrafficAdmission
			: initialTrafficAdmission;
	internal AccessProtectionLease? AccessProtection
	{
		get;
	}
	internal FinalReplicationBudget? ReplicationBudget =>
		AppliedReplicationBudget is { } appliedBudget
			? appliedBudget.Uplink(Binding.SessionId)
			: initialReplicationBudget;

	internal AppliedReplicationBudget? AppliedReplicationBudget =>
		initialAppliedReplicationBudget ?? Binding.AppliedReplicationBudget;
	internal ManagedTunnelCoordinator.TunnelOperation? NativeOperation
	{
		get;
		private init;
	}

	internal ManagedTunnelStartContext ForOperation(
		ManagedTunnelCoordinator.TunnelOperation operation)
	{
		// Passes the admission this context currently reports, so that admission must pass the
		// same validity and session checks or this throws.
		return new ManagedTunnelStartContext(
			LocalIdentityId,
			Binding,
			SelectedApplications,
			BoundPolicy,
			TrafficAdmission,
			AccessProtection,
			initialReplicationBudget,
			initialAppliedReplicationBudget,
			MtuStartup)
		{
			NativeOperation = operation
		};
	}

}
