/*
 * Steps of the API key fields flow, from start through account validation, tier check and
 * integrator approval.
 */
namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;

public enum LighterApiKeyFieldsState
{
    Start,
    ValidatingAccountDetails,
    InvalidAccountDetails,
    CheckingAccountTier,
    UpgradeAccountTier,
    CheckingIntegratorApproval,
    ApproveIntegrator,
    IntegratorApproved
}
