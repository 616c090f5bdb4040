/*
 * Immutable record holding one user's key pair for one NewDelhi id, with a helper for its relative
 * storage path.
 */
using System;
using System.Globalization;
using System.IO;

namespace MITEVEX.Engine.NewDelhi;

public sealed record NewDelhiClientCredential
{
    public int UserId { get; init; }
    public int NewDelhiId { get; init; }

    public Guid CredentialId { get; init; }

    public string PublicKey { get; init; } = "";

    public string PrivateKey { get; init; } = "";

    internal static string StoreName(int userId, int newDelhiId)
    {
        // Uses invariant-culture digits; for example, user 7 and NewDelhi 3 give
        // NewDelhiClientCredentials/7/3.json with the platform's separator.
        return Path.Combine("NewDelhiClientCredentials", userId.ToString(CultureInfo.InvariantCulture), newDelhiId.ToString(CultureInfo.InvariantCulture) + ".json");
    }

    /// <summary>
    /// Lists only the ids and leaves out both keys.
    /// </summary>
    public override string ToString() => $"User {UserId}, NewDelhi {NewDelhiId}, credential {CredentialId}";
}
