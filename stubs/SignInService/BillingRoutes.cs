// Part of the sign-in and billing web service stand-in (see SignInServiceApp.cs): the calls the
// billing screen makes (payment history, payment requests and their status, daily tallies, credits
// used, affiliate codes), answered from each account's own state in SignInState. An unpaid account
// has no payments, and its tally holds only the balances set on it.
using MITEVEX.WebService.Models;

namespace SignInService;

public static class BillingRoutes
{
    public static void MapBilling(this WebApplication app, SignInState state, Func<HttpContext, Func<SignInState.Account, IResult>, IResult> withAccount)
    {
        app.MapGet("/getPaymentHistory", (HttpContext context) =>
            withAccount(context, account => Results.Json(account.Deposits)));

        app.MapGet("/getAllIncompletePayments", (HttpContext context) =>
            withAccount(context, account => Results.Json(account.PaymentRequests.Select(x => x.Transaction).ToList())));

        app.MapPost("/createPaymentRequest", (HttpContext context, string currency, decimal amountUSD) =>
            withAccount(context, account => Results.Json(new PaymentRequestResult { Id = state.RequestPayment(account, currency, amountUSD) })));

        app.MapGet("/getPaymentStatus", (HttpContext context, string alfaCoinsTransactionId) =>
            withAccount(context, account => account.PaymentRequests.FirstOrDefault(x => x.Transaction.AlfaCoinsTransactionId == alfaCoinsTransactionId) is { Status: { } status }
                ? Results.Json(status)
                : Results.NotFound()));

        app.MapGet("/getDailyTally", (HttpContext context) =>
            withAccount(context, account => Results.Json(account.DailyTally)));

        // Credits are used by the orders the service is told of; the program sends it none, so
        // there is no usage to list.
        app.MapGet("/getDailyCreditsUsedByUser", (HttpContext context) =>
            withAccount(context, _ => Results.Json(new List<CreditsUsedByUser>())));

        app.MapGet("/getDailyCreditsUsedByExchange", (HttpContext context) =>
            withAccount(context, _ => Results.Json(new List<CreditsUsedByExchange>())));

        // No account is registered through another's code here, so nobody is referred.
        app.MapGet("/getUserAffiliates", (HttpContext context) =>
            withAccount(context, account => Results.Json(new UserAffiliates { AffiliateCode = account.AffiliateCode })));

        app.MapGet("/checkAffiliateCodeStatus", (string affiliateCode) => state.AffiliateCodeExists(affiliateCode));

        app.MapPost("/updateUserAffiliate", (HttpContext context, string newCode) =>
            withAccount(context, account => Results.Json(state.SetAffiliateCode(account, newCode))));
    }
}
