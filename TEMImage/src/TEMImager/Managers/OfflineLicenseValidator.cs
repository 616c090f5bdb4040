// Managers/OfflineLicenseValidator.cs
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;

namespace TEMImager.Managers
{
    /// <summary>
    /// Decides whether the signed license token stored in this user's local application data folder
    /// lets the application run, and keeps an encrypted, HMAC-tagged grace counter. When that
    /// counter runs out or the clock moves backwards, a network time check is required. Validate
    /// verifies the token's RSA signature, issuer and lifetime, then checks its license type, its
    /// expiry and that its MacAddress claim matches one of this machine's network adapters. Grace
    /// state passes through GraceStateStorage in order: Load, a calendar-day decrement, an optional
    /// reset to 30 after an internet time fetch succeeds, then Save. GetGraceDaysRemaining repeats
    /// the decrement read-only for reporting, and TryGetBoolClaim validates the token again to read
    /// single flag claims.
    /// </summary>
    public static class OfflineLicenseValidator
    {
        private const string ExpectedIssuer = "TEMcompany";
        private const string ExpectedLicenseType = "TEMImageBetaLicense";

        /// <summary>
        /// Failures come back as Invalid results rather than exceptions. The state file is written
        /// only on the success path, so a failed check leaves the stored counter and timestamp
        /// unchanged.
        /// </summary>
        public static LicenseValidationResult Validate()
        {
            var graceState = GraceStateStorage.Load();
            // This read-only estimate is reported by the failures that happen before the grace
            // logic runs. Later failures report the counter as decremented below.
            int graceDaysRemaining = GetGraceDaysRemaining();
            string filePath = GetLicenseFilePath();

            if (!File.Exists(filePath))
            {
                return LicenseValidationResult.Invalid(
                    LicenseMode.Offline,
                    "Offline license file not found.",
                    graceDaysRemaining: graceDaysRemaining);
            }

            try
            {
                string jwt = File.ReadAllText(filePath);

                // The public key is built into the code, so only tokens signed with the matching
                // private key pass this check.
                if (!ValidateToken(jwt, ExpectedIssuer, GetPublicKeyPem(), out var validatedJwt))
                {
                    return LicenseValidationResult.Invalid(
                        LicenseMode.Offline,
                        "Offline license validation failed.",
                        graceDaysRemaining: graceDaysRemaining);
                }

                // Claims are matched by exact type name and the first match wins. A missing claim
                // gives null, and the checks below reject null.
                string? macAddress =
                    validatedJwt.Claims.FirstOrDefault(c => c.Type == "MacAddress")?.Value;

                string? expString =
                    validatedJwt.Claims.FirstOrDefault(c => c.Type == "exp")?.Value;

                string? licenseType =
                    validatedJwt.Claims.FirstOrDefault(c => c.Type == "LicenseType")?.Value;

                if (!string.Equals(licenseType, ExpectedLicenseType, StringComparison.Ordinal))
                {
                    return LicenseValidationResult.Invalid(
                        LicenseMode.Offline,
                        "Invalid offline license type.",
                        graceDaysRemaining: graceDaysRemaining);
                }

                // exp holds Unix seconds; for example, 86400 becomes one day after the Unix epoch
                // in UTC.
                if (string.IsNullOrWhiteSpace(expString) ||
                    !long.TryParse(expString, out long expSec))
                {
                    return LicenseValidationResult.Invalid(
                        LicenseMode.Offline,
                        "Expiration date not found in the offline license.",
                        graceDaysRemaining: graceDaysRemaining);
                }

                DateTime expiryUtc = DateTimeOffset.FromUnixTimeSeconds(expSec).UtcDateTime;
                var localMacs = MacAddressHelper.GetAllMacAddresses();

                // The claim must equal one adapter string apart from letter case, in the
                // hyphenated hex form MacAddressHelper builds. A colon-separated value never
                // matches.
                if (string.IsNullOrWhiteSpace(macAddress) ||
                    !localMacs.Contains(macAddress, StringComparer.OrdinalIgnoreCase))
                {
                    return LicenseValidationResult.Invalid(
                        LicenseMode.Offline,
                        "Machine could not be verified. Make sure you have a valid offline license. Contact support to get a valid license.",
                        graceDaysRemaining: graceDaysRemaining);
                }

                // A missing or unreadable state file counts as first use: zero grace days and no
                // recorded check. That skips the decrement and forces the online branch below.
                graceState ??= new GraceState
                {
                    GraceDaysRemaining = 0,
                    LastCheckedUtc = DateTime.MinValue
                };

                DateTime nowUtc = DateTime.UtcNow;

                // detect clock rollback
                bool clockRollbackDetected =
                    graceState.LastCheckedUtc != DateTime.MinValue &&
                    nowUtc < graceState.LastCheckedUtc;

                // calendar-day decrement
                if (graceState.LastCheckedUtc != DateTime.MinValue)
                {
                    // Days are counted by UTC calendar date, not by elapsed hours. A last check at
                    // 23:00 and a current time of 01:00 two dates later gives 2, so a grace of 5
                    // drops to 3. Math.Max stops a backwards clock from adding days, and the
                    // counter never goes below 0.
                    int elapsedDays = (int)Math.Max(
                        0,
                        (nowUtc.Date - graceState.LastCheckedUtc.Date).TotalDays);

                    if (elapsedDays > 0)
                    {
                        graceState.GraceDaysRemaining =
                            Math.Max(0, graceState.GraceDaysRemaining - elapsedDays);
                    }
                }

                // require online when rollback detected OR grace days exhausted
                bool requiresInternet =
                    clockRollbackDetected ||
                    graceState.GraceDaysRemaining <= 0;

                // Set only when a network time was obtained; it decides below whether the counter
                // is refilled.
                bool onlineVerified = false;

                if (requiresInternet)
                {
                    // On success nowUtc is replaced by the server's Date header. The expiry test
                    // and the saved timestamp then use network time rather than the local clock.
                    if (!TryGetInternetUtc(out nowUtc, out string? internetError))
                    {
                        string reason = clockRollbackDetected
                            ? "System clock rolled back; online validation required."
                            : "License Check failed, No Interent connection; Connect to the internet to validate your license.";

                        return LicenseValidationResult.Invalid(
                            LicenseMode.Offline,
                            reason,
                            expiryUtc: expiryUtc,
                            graceDaysRemaining: graceState.GraceDaysRemaining);
                    }

                    // online verification succeeded - reset grace
                    onlineVerified = true;
                }

                // check expiration
                if (expiryUtc < nowUtc)
                {
                    // This returns before Save, so a successful online fetch with an expired
                    // license does not refill grace.
                    return LicenseValidationResult.Invalid(
                        LicenseMode.Offline,
                        "Offline license has expired.",
                        expiryUtc: expiryUtc,
                        graceDaysRemaining: graceState.GraceDaysRemaining);
                }

                // grace reset ONLY after successful online validation
                if (onlineVerified)
                {
                    // Grace refills to 30 calendar days. LastCheckedUtc is anchored to network
                    // time, so a local clock set earlier than that moment is caught as a rollback
                    // on the next run.
                    graceState.GraceDaysRemaining = 30;
                    graceState.LastCheckedUtc = nowUtc;
                }
                else
                {
                    // Stores the decremented counter with the current timestamp, so the same days
                    // are not subtracted again on the next run.
                    graceState.LastCheckedUtc = nowUtc;
                }

                GraceStateStorage.Save(graceState);

                return LicenseValidationResult.Valid(
                    LicenseMode.Offline,
                    $"Offline license is valid. Offline grace remaining: {graceState.GraceDaysRemaining} day(s).",
                    expiryUtc: expiryUtc,
                    graceDaysRemaining: graceState.GraceDaysRemaining);
            }
            catch (Exception ex)
            {
                // Any exception not handled earlier, including token handler exceptions other than
                // validation failures, becomes an Invalid result. It carries the exception message
                // and the read-only grace estimate.
                return LicenseValidationResult.Invalid(
                    LicenseMode.Offline,
                    "An error occurred while validating the offline license: " + ex.Message,
                    graceDaysRemaining: graceDaysRemaining);
            }
        }

        /// <summary>
        /// Repeats Validate's calendar-day decrement on a fresh Load but never saves, so repeated
        /// calls do not consume grace. It returns 0 when there is no valid state or when the local
        /// clock is earlier than the last check.
        /// </summary>
        public static int GetGraceDaysRemaining()
        {
            var state = GraceStateStorage.Load();
            if (state == null)
                return 0;

            try
            {
                if (state.LastCheckedUtc != DateTime.MinValue &&
                    DateTime.UtcNow < state.LastCheckedUtc)
                {
                    return 0;
                }

                if (state.LastCheckedUtc != DateTime.MinValue)
                {
                    int elapsedDays = (int)Math.Max(
                        0,
                        (DateTime.UtcNow.Date - state.LastCheckedUtc.Date).TotalDays);

                    if (elapsedDays > 0)
                        return Math.Max(0, state.GraceDaysRemaining - elapsedDays);
                }

                return state.GraceDaysRemaining;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Validate and TryGetBoolClaim both read this path, which sits in the per-user local
        /// application data folder next to the grace state file.
        /// </summary>
        public static string GetLicenseFilePath()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "TEMImage_Beta", "license.key");
        }

        /// <summary>
        /// Attempts to read a claim from the offline license file
        /// Returns false when the claim is not present or invalid
        /// </summary>
        public static bool TryGetBoolClaim(string claimName, out bool value)
        {
            value = false;

            if (string.IsNullOrWhiteSpace(claimName))
                return false;

            try
            {
                string filePath = GetLicenseFilePath();
                if (!File.Exists(filePath))
                    return false;

                string licenseToken = File.ReadAllText(filePath);

                // The full signature, issuer and lifetime check runs on every call, so an expired
                // or altered file makes every claim lookup return false.
                if (!ValidateToken(licenseToken, ExpectedIssuer, GetPublicKeyPem(), out var validatedJwt))
                    return false;

               var claim = validatedJwt.Claims.FirstOrDefault(c =>
                    string.Equals(c.Type, claimName, StringComparison.Ordinal));

                if (claim == null)
                    return false;

                // bool.TryParse accepts true or false in any letter case; other text returns false
                // and leaves value false.
                return bool.TryParse(claim.Value, out value);
            }
            catch
            {
                value = false;
                return false;
            }
        }

        /// <summary>
        /// The token is checked against the embedded RSA key, the issuer and its lifetime, with no
        /// audience check. Only SecurityTokenValidationException and types derived from it map to
        /// false. Other exceptions reach the caller, and both callers catch them.
        /// </summary>
        private static bool ValidateToken(string token, string issuer, string publicKeyPem, out JwtSecurityToken jwt)
        {
            var tvp = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = issuer,
                ValidateAudience = false,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = GetSecurityKeyFromPem(publicKeyPem),
                ValidateLifetime = true
            };

            var handler = new JwtSecurityTokenHandler();

            try
            {
                handler.ValidateToken(token, tvp, out var validatedToken);
                jwt = (JwtSecurityToken)validatedToken;
                return true;
            }
            catch (SecurityTokenValidationException)
            {
                jwt = null;
                return false;
            }
        }

        /// <summary>
        /// Tries each host in order with a synchronous HEAD request and a 6-second timeout. It
        /// takes the first response that carries a Date header, whatever its status code. If none
        /// does, error holds the message from the last attempt only.
        /// </summary>
        private static bool TryGetInternetUtc(out DateTime utcTime, out string error)
        {
            utcTime = DateTime.MinValue;
            error = string.Empty;

            string[] urls =
            {
                "https://www.google.com",
                "https://time.cloudflare.com"
            };

            string lastError = string.Empty;

            foreach (string url in urls)
            {
                try
                {
                    using var client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(6);

                    var request = new HttpRequestMessage(HttpMethod.Head, url);
                    var response = client.Send(request);

                    if (response.Headers.Date.HasValue)
                    {
                        utcTime = response.Headers.Date.Value.UtcDateTime;
                        return true;
                    }

                    lastError = "No Date header returned.";
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }
            }

            error = lastError;
            return false;
        }

        private static string GetPublicKeyPem()
        {
            return
@"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA34p6zzhu7T2/tlfPLqOPYvdcwK2jehpo
dI17Ljnh6jbsjjgpt8AGKtzjDVojKkv65ZsjC6cnwpWRBnND9ubgwPL/lysneBxW3S5sBkMAPMNc
mM6ty/iKmsl0n0MWZtMCUB1KZEYMfYa/0zmD91qFWjevM4gDoDlbkPtJy+59R6EqvGE8TDLEYLCZ
oJjGwDXnvn0MPL+BddGZDaLkFPXBfcJJiKvEYEbARwxsmCCymxr9v0ey5XpEBkWTBxzfvA+J+yzc
GWrW80pUoJd+STkjNUb87QAZK8aQkUQTaqv32IbyaoJxTxrRcmdavSyUFgYd7wvxMyg9cEGU+zKB
2xYV6QIDAQAB
-----END PUBLIC KEY-----
";
        }

        /// <summary>
        /// Strips the PEM armour lines and line breaks, then imports the base64-decoded bytes as a
        /// DER SubjectPublicKeyInfo into an RSA key. A new key is built on every validation.
        /// </summary>
        private static SecurityKey GetSecurityKeyFromPem(string publicKeyPem)
        {
            string base64EncodedKey = publicKeyPem
                .Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "")
                .Replace("\n", "")
                .Replace("\r", "")
                .Trim();

            byte[] pubBytes = Convert.FromBase64String(base64EncodedKey);
            var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(pubBytes, out _);

            return new RsaSecurityKey(rsa);
        }

        /// <summary>
        /// Holds the counter and the UTC time of the last check. DateTime.MinValue in
        /// LastCheckedUtc means no check has been recorded.
        /// </summary>
        private sealed class GraceState
        {
            public int GraceDaysRemaining { get; set; }
            public DateTime LastCheckedUtc { get; set; }
        }

        /// <summary>
        /// Stores GraceState as text in the form grace|ticks|mac, where mac is a base64 HMAC-SHA256
        /// of the first two fields. The whole string is encrypted with DPAPI for the current user,
        /// so only the same Windows account can read it back.
        /// </summary>
        private static class GraceStateStorage
        {
            private static readonly string StatePath =
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TEMImage_Beta",
                    ".licstate");

            private static readonly byte[] HmacKey = ComputeHmacKey();

            public static GraceState? Load()
            {
                try
                {
                    if (!File.Exists(StatePath))
                        return null;

                    // Read encrypted data and decrypt
                    byte[] encryptedData = File.ReadAllBytes(StatePath);
                    byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                    
                    string decrypted = Encoding.UTF8.GetString(decryptedData);
                    var parts = decrypted.Split('|');

                    if (parts.Length != 3)
                        return null;

                    if (!int.TryParse(parts[0], out int grace))
                        return null;

                    if (!long.TryParse(parts[1], out long ticks))
                        return null;

                    // The payload is rebuilt from the parsed numbers, so the tag matches only text
                    // in the exact form Save wrote. For example, 07 in place of 7 fails the tag
                    // check.
                    string payload = $"{grace}|{ticks}";
                    string expectedMac = parts[2];
                    string actualMac = ComputeHmac(payload);

                    // timing-safe comparison
                    if (!CryptographicEquals(expectedMac, actualMac))
                        return null;

                    // Ticks are restored with UTC kind, so the callers' comparisons with
                    // DateTime.UtcNow work on the same basis.
                    return new GraceState
                    {
                        GraceDaysRemaining = grace,
                        LastCheckedUtc = new DateTime(ticks, DateTimeKind.Utc)
                    };
                }
                catch
                {
                    // Any failure, including a file encrypted under another user or an altered
                    // file, gives null, which callers treat as no state.
                    return null;
                }
            }

            /// <summary>
            /// Errors are swallowed, so a failed write is silent and Validate still returns its
            /// result.
            /// </summary>
            public static void Save(GraceState state)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);

                    string payload =
                        $"{state.GraceDaysRemaining}|{state.LastCheckedUtc.Ticks}";

                    string mac = ComputeHmac(payload);
                    string file = payload + "|" + mac;

                    // Encrypt the data using DPAPI
                    byte[] plainBytes = Encoding.UTF8.GetBytes(file);
                    byte[] encryptedData = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
                    
                    File.WriteAllBytes(StatePath, encryptedData);
                }
                catch
                {
                }
            }

            private static string ComputeHmac(string payload)
            {
                using var h = new HMACSHA256(HmacKey);
                return Convert.ToBase64String(
                    h.ComputeHash(Encoding.UTF8.GetBytes(payload)));
            }

            /// <summary>
            /// The key is the 32-byte SHA-256 digest of a constant string, computed once when the
            /// storage class is first used.
            /// </summary>
            private static byte[] ComputeHmacKey()
            {
                // Derive HMAC key from a fixed seed
                using (var sha256 = SHA256.Create())
                {
                    string seed = "TEMImage_Beta_HmacSeed";
                    byte[] seedBytes = Encoding.UTF8.GetBytes(seed);
                    return sha256.ComputeHash(seedBytes);
                }
            }

            /// <summary>
            /// After the length check, every character is compared without an early exit, so the
            /// loop takes the same number of steps wherever the first difference falls. Null or
            /// empty input always fails.
            /// </summary>
            private static bool CryptographicEquals(string a, string b)
            {
                if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                    return false;

                if (a.Length != b.Length)
                    return false;

                bool result = true;
                for (int i = 0; i < a.Length; i++)
                {
                    result &= (a[i] == b[i]);
                }

                return result;
            }
        }

        private static class MacAddressHelper
        {
            /// <summary>
            /// Returns one upper-case, hyphenated string per interface; for example, bytes 00 1A 2B
            /// become 00-1A-2B. Loopback and tunnel interfaces and those with no physical address
            /// are skipped, and duplicates are removed ignoring case.
            /// </summary>
            public static IList<string> GetAllMacAddresses()
            {
                var macs = new List<string>();

                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }

                    byte[] bytes = ni.GetPhysicalAddress().GetAddressBytes();
                    if (bytes == null || bytes.Length == 0)
                        continue;

                    string mac = string.Join("-", bytes.Select(b => b.ToString("X2")));
                    macs.Add(mac);
                }

                return macs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
    }
}
