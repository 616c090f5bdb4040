/*
 * Keeps the exchanges list and IpBans map given to the constructor, and computes once whether the
 * map has entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.RateLimits;

public class RateLimitExplanationViewModel: ViewModelBase
{
    public RateLimitExplanationViewModel(List<ExchangeName> exchanges,
        Dictionary<ExchangeName, DateTime> ipBans)
    {
        Exchanges = exchanges;
        IpBans = ipBans;
        // Set only here, so later changes to the IpBans dictionary do not update HasIpBans; a null
        // ipBans throws from Any().
        HasIpBans = IpBans.Any();
    }
    public List<ExchangeName> Exchanges { get; }
    public Dictionary<ExchangeName, DateTime> IpBans { get; }
    public bool HasIpBans { get; }
}
