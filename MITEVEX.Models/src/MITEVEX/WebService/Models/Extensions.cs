/*
 * Extension helpers that recognise guest accounts by email shape and test OrderCreationSource flag
 * combinations.
 */
namespace MITEVEX.WebService.Models;

public static class Extensions
{
    public static bool IsEmailGuestUser(this string email)
    {
        // Lowercasing first makes the test case-insensitive, so "GuestSW7@SW" matches; a null
        // email throws here.
        string emailL = email.ToLower();
        return emailL.StartsWith("guestsw") && emailL.EndsWith("@sw");
    }
    public static bool IsGuest(this IxnorenUser user) => IsEmailGuestUser(user.Email);
    public static bool BelongsToGuest(this Computer comp) => IsEmailGuestUser(comp.Email);
    /// <summary>
    /// True only when every bit of sourceToCheck is set in original; a zero sourceToCheck always
    /// returns true.
    /// </summary>
    public static bool ContainsOrderActionSource(this OrderCreationSource original, OrderCreationSource sourceToCheck) => (original & sourceToCheck) == sourceToCheck;
    /// <summary>
    /// A null or empty list returns false, because there is nothing to match.
    /// </summary>
    public static bool HasAny(this OrderCreationSource source, IEnumerable<OrderCreationSource> values) =>
        values is not null && values.Any(value => source.HasFlag(value));
    /// <summary>
    /// A null or empty list returns true, following All's vacuous truth.
    /// </summary>
    public static bool HasAll(this OrderCreationSource source, IEnumerable<OrderCreationSource> values) =>
        values is null || values.All(value => source.HasFlag(value));
}
