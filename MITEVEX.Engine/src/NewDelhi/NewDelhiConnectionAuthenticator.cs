/*
 * Prepares one signer for each pair of signed-in user and target node id, and caches it. A
 * single-slot semaphore serializes preparation, so concurrent callers can't create or register two
 * keys for the same pair. On a cache miss it loads the saved credential or generates a P-256 key
 * pair and asks the store to create it if absent. It then checks that the credential belongs to
 * this pair and that its key is well formed, registers the public key and caches an ECDSA signer.
 * The signed-in user is checked again around the awaited registration, so a sign-out or a user
 * switch throws before anything is cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Core.Utilities.Credentials;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.NewDelhi
{
    /// <summary>
    /// Prepares the P-256 connection credential, saves it locally and registers its public key
    /// before returning it for signing.
    /// </summary>
    public sealed class NewDelhiConnectionAuthenticator : INewDelhiConnectionAuthenticator
    {
        private readonly ICredentialsManager _credentials; private readonly IPrivateKeyStore _keys; private readonly INewDelhiClientKeyRegistrar _registrar;
        /// <summary>
        /// Holds only signers whose registration completed, and entries are only added here. A
        /// later call for the same pair returns the same signer without touching the store or the
        /// registrar again.
        /// </summary>
        private readonly SemaphoreSlim _preparationLock = new(1, 1); private readonly Dictionary<(int UserId, int ServerNodeId), INewDelhiRequestSigner> _registered = [];

        public NewDelhiConnectionAuthenticator(ICredentialsManager credentials, IPrivateKeyStore keys, INewDelhiClientKeyRegistrar registrar)
            => (_credentials, _keys, _registrar) = (credentials, keys, registrar);

        public async Task<INewDelhiRequestSigner> PrepareAsync(IServerConfig config, CancellationToken cancellationToken = default)
        {
            // The returned URL is discarded. The call serves only as validation, which throws
            // ArgumentException for a disallowed base address before the lock is taken.
            NewDelhiStatics.GetApiRestBaseUrl(config);
            if (config.NewDelhiId <= 0) throw new InvalidOperationException("Configure the target NewDelhiId before connecting in Release.");
            // The wait sits outside the try, so a wait cancelled before the slot is acquired
            // doesn't release a slot it never held.
            await _preparationLock.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var user = _credentials.SignedInUser ?? throw new InvalidOperationException("Sign in to WebService before connecting to NewDelhi.");
                var identity = (user.IxnorenToken, config.NewDelhiId);
                if (_registered.TryGetValue(identity, out var cached)) return cached;
                var storeName = NewDelhiClientCredential.StoreName(identity.IxnorenToken, identity.NewDelhiId);
                var credential = await _keys.LoadAsync<NewDelhiClientCredential>(storeName, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (credential is null)
                {
                    // The key object is disposed at the end of this block, and only its Base64
                    // exports are kept in the credential.
                    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    credential = new NewDelhiClientCredential
                    {
                        UserId = user.IxnorenToken,
                        NewDelhiId = config.NewDelhiId,
                        CredentialId = Guid.NewGuid(),
                        PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                        PrivateKey = Convert.ToBase64String(key.ExportECPrivateKey())
                    };
                    // The store's result replaces the generated credential, so the checks below
                    // apply to whatever the store hands back.
                    credential = await _keys.CreateIfAbsentAsync(storeName, credential, cancellationToken);
                }
                // A mismatched credential is left in the store, as the message says, and nothing
                // is cached.
                if (credential.UserId != identity.IxnorenToken || credential.NewDelhiId != identity.NewDelhiId)
                    throw new InvalidDataException("The saved credential belongs to a different user or NewDelhi instance. It has been retained for recovery.");
                ValidateCredential(credential);
                // The user is checked again after the awaited store calls and again after
                // registration. If the user changes during either await, the old user's signer is
                // never cached or returned.
                RequireSameUser(user.IxnorenToken);
                await _registrar.RegisterAsync(new NewDelhiClientKeyRegistrationRequest(credential.NewDelhiId, credential.CredentialId, credential.PublicKey), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                RequireSameUser(user.IxnorenToken);
                var signer = new EcdsaNewDelhiRequestSigner(credential);
                // Add can't hit a duplicate key here, because the lock is held and TryGetValue has
                // just missed for this pair.
                _registered.Add(identity, signer);
                return signer;
            }
            finally { _preparationLock.Release(); }
        }

        private void RequireSameUser(int userId)
        {
            // After sign-out the left side is null, which never equals an int, so a sign-out also
            // counts as a change.
            if (_credentials.SignedInUser?.IxnorenToken != userId) throw new InvalidOperationException("The signed-in user changed while preparing the NewDelhi connection.");
        }

        /// <summary>
        /// Decodes the private key, imports it and requires three things: every decoded byte was
        /// consumed, the curve OID is P-256, and the public key derived from it matches the stored
        /// public key byte for byte after Base64 encoding. An empty CredentialId, bad Base64 or a
        /// failed import all end in the same InvalidOperationException.
        /// </summary>
        private static void ValidateCredential(NewDelhiClientCredential credential)
        {
            try
            {
                if (credential.CredentialId == Guid.Empty) throw new CryptographicException();
                var keyBytes = Convert.FromBase64String(credential.PrivateKey);
                using var key = ECDsa.Create();
                // read is the number of bytes the import consumed, so a valid key followed by
                // trailing bytes leaves read below keyBytes.Length and is rejected.
                key.ImportECPrivateKey(keyBytes, out var read);
                if (read != keyBytes.Length || key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value || Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) != credential.PublicKey) throw new CryptographicException();
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
            {
                throw new InvalidOperationException("The saved NewDelhi connection credential is invalid. It has been retained for recovery.");
            }
        }
    }
}
