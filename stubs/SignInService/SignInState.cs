// Part of the sign-in and billing web service stand-in (see SignInServiceApp.cs): the users,
// devices, sessions, accepted terms and billing accounts it keeps, and the rules it applies to
// them. Everything lives in memory for the life of the process.
using MITEVEX.WebService.Models;
using OtpNet;

namespace SignInService;

public sealed class SignInState
{
    /// <summary>
    /// The terms version every user must accept; it is the only one published.
    /// </summary>
    public static readonly TermsOfServiceVersion CurrentTerms = new() { Id = 1 };

    /// <summary>
    /// The billing policy a user acknowledges when acknowledging the current one.
    /// </summary>
    public const int CurrentBillingPolicyId = 2;

    private readonly object _lock = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Computer> _computers = [];
    private readonly Dictionary<int, Session> _sessions = [];
    private readonly HashSet<string> _usedYubikeyCodes = [];
    private readonly Dictionary<int, string> _deviceIds = [];
    private readonly Dictionary<Guid, int> _authorisationKeys = [];
    private int _nextComputerId = 1;
    private int _nextSessionId = 1;
    private int _nextGuestNumber = 1;

    public sealed class Account
    {
        public required IxnorenUser User { get; init; }
        public string Surname { get; init; } = "";
        public OTPType OtpType { get; set; }
        public string OtpKey { get; set; } = "";
        public int? AcceptedTermsId { get; set; }
        public List<AcknowledgedBillingPolicy> AcknowledgedBillingPolicies { get; } = [];
        public BillingAccount BillingAccount { get; init; } = new();
        /// <summary>
        /// Unpaid until a test says otherwise: no credits and the billing account blocked.
        /// </summary>
        public long Credits { get; set; }
        public bool BillingAccountBlocked { get; set; } = true;
        /// <summary>
        /// What the billing screen lists: payments received (none until one is made), payment
        /// requests not yet paid, and the credit balance at the end of each day it changed.
        /// </summary>
        public List<BillingDeposit> Deposits { get; } = [];
        public List<(OutstandingTransaction Transaction, PaymentStatusResult Status)> PaymentRequests { get; } = [];
        public List<RunningDailyTallyItem> DailyTally { get; } = [];
        public string? AffiliateCode { get; set; }
        public string? DeviceIdHashOfGuest { get; init; }
        public bool DevicesAuthorisedOnAdd { get; set; }
    }

    public sealed record Session(int SessionId, string Email, int ComputerId, int AppId, string Version, string? IpAddress, string? Location, DateTime CreatedUtc);

    public Account? FindAccount(string email)
    {
        lock (_lock)
        {
            return _accounts.GetValueOrDefault(email);
        }
    }

    public Account RequireAccount(string email) => FindAccount(email) ?? throw new KeyNotFoundException($"No account for {email}.");

    public UserExists UserExists(string email)
    {
        var account = FindAccount(email);
        return new UserExists
        {
            Exists = account != null,
            AuthenticationConfigured = account != null && account.OtpType != OTPType.None && account.OtpKey.Length > 0,
            OTPType = account?.OtpType ?? OTPType.None
        };
    }

    /// <summary>
    /// A new account needs an unused address and the current terms; the one-time-code method is
    /// set up with it.
    /// </summary>
    public IxnorenUser? Register(int tosVersionId, string email, string name, string surname, OTPType otpType, string otpKey)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(email) || _accounts.ContainsKey(email) || tosVersionId != CurrentTerms.Id
                || Extensions.IsEmailGuestUser(email))
            {
                return null;
            }
            var account = new Account
            {
                User = new IxnorenUser { Email = email, Name = name, IxnorenToken = _accounts.Count + 1 },
                Surname = surname,
                OtpType = otpType,
                OtpKey = otpKey ?? "",
                AcceptedTermsId = tosVersionId,
                BillingAccount = NewBillingAccount(email)
            };
            _accounts[email] = account;
            return account.User;
        }
    }

    /// <summary>
    /// An authenticator code must match the registered secret within the usual network delay. A
    /// YubiKey code must carry the registered key's public id and may be used once.
    /// </summary>
    public bool VerifyOneTimeCode(Account account, string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }
        switch (account.OtpType)
        {
            case OTPType.GoogleAuthenticator:
                var totp = new Totp(Base32Encoding.ToBytes(account.OtpKey));
                return totp.VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);
            case OTPType.YubiKey:
                const int publicIdLength = 12;
                lock (_lock)
                {
                    return code.Length > publicIdLength && account.OtpKey.Length >= publicIdLength
                           && code[..publicIdLength] == account.OtpKey[..publicIdLength]
                           && _usedYubikeyCodes.Add(code);
                }
            default:
                return false;
        }
    }

    /// <summary>
    /// A guest account belongs to one device: the same device gets the same guest back, already
    /// authorised.
    /// </summary>
    public (Account Account, Computer Computer) GuestFor(Device device)
    {
        lock (_lock)
        {
            var account = _accounts.Values.FirstOrDefault(x => x.DeviceIdHashOfGuest == device.DeviceIdHash);
            if (account == null)
            {
                var email = $"guestsw{_nextGuestNumber++}@sw";
                account = new Account
                {
                    User = new IxnorenUser { Email = email, Name = "Guest" },
                    AcceptedTermsId = CurrentTerms.Id,
                    DeviceIdHashOfGuest = device.DeviceIdHash,
                    BillingAccount = NewBillingAccount(email)
                };
                _accounts[email] = account;
            }
            var computer = FindComputer(account.User.Email, device) ?? AddComputer(account.User.Email, "Guest device", device);
            computer.IsAuthorized = true;
            return (account, computer);
        }
    }

    /// <summary>
    /// Each account is billed on its own, its user being both its primary and its signed-in user.
    /// </summary>
    private BillingAccount NewBillingAccount(string email) => new()
    {
        BillingAccountId = _accounts.Count + 1,
        BillingAccountName = email,
        AccountUserEmails = new BillingAccountUserEmails { PrimaryUserEmail = email, LoggedInUserEmail = email }
    };

    public Computer? FindComputer(string email, Device device)
    {
        lock (_lock)
        {
            return _computers.FirstOrDefault(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase) && DeviceIdOf(x) == device.DeviceIdHash);
        }
    }

    public Computer? FindComputer(string email, int computerId)
    {
        lock (_lock)
        {
            return _computers.FirstOrDefault(x => x.ComputerId == computerId && x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A device starts unauthorised; the owner authorises it through the key mailed to them,
    /// unless their account authorises its devices on adding.
    /// </summary>
    public Computer AddComputer(string email, string name, Device device)
    {
        lock (_lock)
        {
            var computer = FindComputer(email, device);
            if (computer != null)
            {
                return computer;
            }
            computer = new Computer { ComputerId = _nextComputerId++, Email = email, Name = name, IsAuthorized = FindAccount(email)?.DevicesAuthorisedOnAdd == true };
            _computers.Add(computer);
            _deviceIds[computer.ComputerId] = device.DeviceIdHash;
            return computer;
        }
    }

    private string? DeviceIdOf(Computer computer) => _deviceIds.GetValueOrDefault(computer.ComputerId);

    public bool SetAuthorisationKey(string email, int computerId, Guid authKey)
    {
        lock (_lock)
        {
            if (FindComputer(email, computerId) == null)
            {
                return false;
            }
            _authorisationKeys[authKey] = computerId;
            return true;
        }
    }

    /// <summary>
    /// What the link in the authorisation mail does. A key works once.
    /// </summary>
    public bool AuthoriseWithKey(Guid authKey)
    {
        lock (_lock)
        {
            if (!_authorisationKeys.Remove(authKey, out var computerId))
            {
                return false;
            }
            var computer = _computers.First(x => x.ComputerId == computerId);
            if (computer.IsBlocked)
            {
                return false;
            }
            computer.IsAuthorized = true;
            return true;
        }
    }

    public int CreateSession(string email, int computerId, int appId, string version, string? ipAddress, string? location)
    {
        lock (_lock)
        {
            var session = new Session(_nextSessionId++, email, computerId, appId, version, ipAddress, location, DateTime.UtcNow);
            _sessions[session.SessionId] = session;
            return session.SessionId;
        }
    }

    public IReadOnlyList<Session> SessionsOf(string email)
    {
        lock (_lock)
        {
            return _sessions.Values.Where(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    public CheckTermsOfServiceResponse TermsState(Account account) => new()
    {
        IsRequiredVersionMet = account.AcceptedTermsId == CurrentTerms.Id,
        RequiredVersion = CurrentTerms
    };

    public bool AcceptTerms(Account account, int termsOfServiceId)
    {
        if (termsOfServiceId != CurrentTerms.Id)
        {
            return false;
        }
        account.AcceptedTermsId = termsOfServiceId;
        return true;
    }

    public void AcknowledgeCurrentBillingPolicy(Account account)
    {
        lock (_lock)
        {
            if (account.AcknowledgedBillingPolicies.All(x => x.PolicyId != CurrentBillingPolicyId))
            {
                account.AcknowledgedBillingPolicies.Add(new AcknowledgedBillingPolicy { PolicyId = CurrentBillingPolicyId });
            }
        }
    }

    /// <summary>
    /// The only way an account stops being unpaid; nothing in the service itself calls it.
    /// </summary>
    public void SetBilling(string email, long credits, bool billingAccountBlocked)
    {
        var account = RequireAccount(email);
        lock (_lock)
        {
            account.Credits = credits;
            account.BillingAccountBlocked = billingAccountBlocked;
            // The day's closing balance is the last one set that day.
            account.DailyTally.RemoveAll(x => x.AsAtDate == DateTime.UtcNow.Date);
            account.DailyTally.Add(new RunningDailyTallyItem { BillingAccountId = account.BillingAccount.BillingAccountId, AsAtDate = DateTime.UtcNow.Date, RunningTotal = credits });
        }
    }

    /// <summary>
    /// A payment request for an amount in US dollars, paid in the given coin. It waits for a payment
    /// that only the payment processor could see arrive, so it stays waiting and has no address: the
    /// account stays unpaid.
    /// </summary>
    public string RequestPayment(Account account, string currency, decimal amountUsd)
    {
        lock (_lock)
        {
            var id = Guid.NewGuid().ToString("N");
            account.PaymentRequests.Add((
                new OutstandingTransaction { AlfaCoinsTransactionId = id, BillingAccountId = account.BillingAccount.BillingAccountId, PaymentStatus = PaymentStatus.WaitingForPayment },
                new PaymentStatusResult { Type = currency, Currency = "USD", Amount = amountUsd, PaymentStatus = PaymentStatus.WaitingForPayment, DateTime_UTC = DateTime.UtcNow }));
            return id;
        }
    }

    /// <summary>
    /// An affiliate code belongs to one account at a time; codes compare without case.
    /// </summary>
    public bool AffiliateCodeExists(string code)
    {
        lock (_lock)
        {
            return _accounts.Values.Any(x => string.Equals(x.AffiliateCode, code, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool SetAffiliateCode(Account account, string code)
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(code) || !code.All(char.IsLetterOrDigit) || AffiliateCodeExists(code))
            {
                return false;
            }
            account.AffiliateCode = code;
            return true;
        }
    }
}
