/*
 * Wraps one of five numbered billing policies and chooses it again from current state before
 * answering the id, zero-rate and order-permission checks. The chosen id is the cashier's override
 * when one is set; otherwise it is 3 for a guest or 2 for anyone else. Policies 2 to 5 need the
 * cashier, so Setup must run before those checks, or GetPolicy throws. BillingPolicyDescription
 * and PreferCreditBilling do not choose again and read whichever policy was picked last.
 */
using System;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Billing;

public class EngineSideBillingPolicy : IEngineSideBillingPolicy
{
    private ILogger logger;
    private ICredentialsManager credentialsManager;
    private IUserService userService;

    private const int _defaultUserBillingPolicyId = 2;
    private const int _defaultGuestBillingPolicyId = 3;
    
    private Cashier? _cashier;
    private IEngineSideBillingPolicy _billingPolicy;

    public EngineSideBillingPolicy(ILogger logger, ICredentialsManager credentialsManager, IUserService userService)
    {
        this.logger = logger;
        this.credentialsManager = credentialsManager;
        this.userService = userService;
        // Policy 1 needs no cashier, so the non-refreshing properties have a value before Setup.
        this._billingPolicy = new EngineSideBillingPolicy1();
    }

    public int BillingPolicyId
    {
        get
        {
            // Chooses again on every read, so a sign-in change or a new override takes effect
            // immediately.
            UpdateBillingPolicy();
            return this._billingPolicy.BillingPolicyId;
        }
    }

    public string BillingPolicyDescription => this._billingPolicy.BillingPolicyDescription;
    public bool PreferCreditBilling => this._billingPolicy.PreferCreditBilling;

    public void Setup(Cashier cashier)
    {
        this._cashier = cashier;
        UpdateBillingPolicy();
    }

    public bool ShouldZeroRateOrder(OrderCreationSource orderCreationSource)
    {
        UpdateBillingPolicy();
        return this._billingPolicy.ShouldZeroRateOrder(orderCreationSource);
    }

    public Task<bool> AllowUserToPlaceOrderFrom(ExchangeName exchangeName, ExchangeSite exchangeSite, OrderCreationSource orderPlacementSource)
    {
        // Testnet orders are allowed without choosing or consulting any policy.
        if (exchangeSite == ExchangeSite.Testnet)
        {
            return Task.FromResult(true);
        }
        
        UpdateBillingPolicy();
        return this._billingPolicy.AllowUserToPlaceOrderFrom(exchangeName, exchangeSite, orderPlacementSource);
    }

    private void UpdateBillingPolicy()
    {
        var policeIdToUse = this._cashier?.OverrideBillingPolicyId;
        if (policeIdToUse == null)
        {
            // With no signed-in user, IsGuest is never called and the default falls to 2, the user
            // policy.
            policeIdToUse = this.credentialsManager.SignedInUser?.IsGuest() ?? false
                ? _defaultGuestBillingPolicyId 
                : _defaultUserBillingPolicyId;
        }
        // A new policy instance is built on each call, so no per-policy state carries over between
        // checks.
        this._billingPolicy = GetPolicy(policeIdToUse.Value);
    }

    private IEngineSideBillingPolicy GetPolicy(int id)
    {
        var policy = id switch
        {
            1 => new EngineSideBillingPolicy1() as IEngineSideBillingPolicy,
            2 => new EngineSideBillingPolicy2(this.credentialsManager, this.userService, _cashier ?? throw new Exception("Cannot get billing policy 2 without cashier")),
            3 => new EngineSideBillingPolicy3(_cashier ?? throw new Exception("Cannot get billing policy 3 without cashier")),
            4 => new EngineSideBillingPolicy4(_cashier ?? throw new Exception("Cannot get billing policy 4 without cashier")),
            5 => new EngineSideBillingPolicy5(_cashier ?? throw new Exception("Cannot get billing policy 5 without cashier")),
            _ => new EngineSideBillingPolicy1()
        };
        
        // An unknown id, such as 9, falls back to policy 1, whose id differs, so the mismatch is
        // logged once.
        if (policy.BillingPolicyId != id)
        {
            logger.LogWarningMessageOnce($"Billing policy id {id} is not supported. Using default policy {policy.BillingPolicyId}");
        }
        return policy;
    }
}
