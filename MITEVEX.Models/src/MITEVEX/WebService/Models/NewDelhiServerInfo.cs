/*
 * Immutable description of one deployed server instance, with its deployment status and optional
 * health and state details.
 */
namespace MITEVEX.WebService.Models;

/// <summary>
/// The last five parameters default to null, so callers can omit them.
/// </summary>
public record NewDelhiServerInfo(
	int NewDelhiId,
	string Name,
	Guid? RequestId,
	string Region,
	string SourceCommit,
	string ImageId,
	string InstanceId,
	string Endpoint,
	NewDelhiDeploymentStatus Status,
	string Failure,
	DateTime CreatedAt,
	DateTime? UpdatedAt,
	bool? RegistrationComplete = null,
	bool? ApplicationHealthy = null,
	NewDelhiInstanceState? InstanceState = null,
	DateTime? StateCheckedAtUtc = null,
	string StateError = null
);
