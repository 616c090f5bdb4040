/*
 * Form state for setting up a spreader bot between an anchor and a contra account and instrument.
 * Choosing either account clears and refills that side's instrument list with the names from the
 * account's instrument metadata when the account is an IBob, and leaves the list empty otherwise.
 * Both sides share one pattern but keep separate fields, so changing the anchor never touches the
 * contra list. Trading parameters are kept as strings, as entered.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Core.ViewModels.ViewModels.Trading;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Trading;
using MITEVEX.Models.Trading.StrategyBot.Implementations;
using System.Collections.ObjectModel;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class SpreaderBotProtoViewModel : DocumentViewModel
{
    // All Accounts/Exchanges
    public ObservableCollection<ISWExchange> Accounts { get; } = new();

    // Selected Anchor/Mkt
    [Reactive] private int _selectedTabIndex;
    private ISWExchange? _selectedAnchorAccount;
    public ISWExchange? SelectedAnchorAccount
    {
        get => _selectedAnchorAccount;
        set
        {
            // SetProperty returns false when the value is unchanged, so picking the same account
            // again keeps the current list.
            if (SetProperty(ref _selectedAnchorAccount, value))
            {
                // Clearing first keeps the previous account's instruments from staying in the
                // list.
                AnchorInstruments.Clear();

                // Null and accounts that are not IBob fall to the default arm and give an empty
                // sequence, so picking null just empties the list.
                var mkt = (_selectedAnchorAccount switch
                {
                    IBob b => b.MYEN.InstrumentMETA,
                    _ => null
                })?.Select(m => m.Instr.Name) ?? [];

                AnchorInstruments.AddRange(mkt);
            }
        }
    }
    public ObservableCollection<string> AnchorInstruments { get; } = new();
    /// <summary>
    /// The account setter does not reset this, so it can still hold a name that is missing from the
    /// refilled list.
    /// </summary>
    [Reactive] private string? _selectedAnchorInstrument;
    [Reactive] private string _multiplier;
    private ISWExchange? _selectedContraAccount;
    public ISWExchange? SelectedContraAccount
    {
        get => _selectedContraAccount;
        set
        {
            if (SetProperty(ref _selectedContraAccount, value))
            {
                ContraInstruments.Clear();

                // Same selection rule as the anchor side: only IBob accounts add instrument names.
                var mkt = (_selectedContraAccount switch
                {
                    IBob b => b.MYEN.InstrumentMETA,
                    _ => null
                })?.Select(m => m.Instr.Name) ?? [];

                ContraInstruments.AddRange(mkt);
            }
        }
    }
    public ObservableCollection<string> ContraInstruments { get; } = new();
    [Reactive] private string? _selectedContraInstrument;

    // Trading Parameters
    [Reactive] private string? _buyAtBps;
    [Reactive] private string? _qtyBuy;
    [Reactive] private string? _sellAtBps;
    [Reactive] private string? _qtySell;
    [Reactive] private string? _minClip;
    [Reactive] private string? _maxClip;
    /// <summary>
    /// Starts as true, so the funding-time restriction is on until the user turns it off.
    /// </summary>
    [Reactive] private bool _dontTradeCloseToPerpsFundingTime = true;

    // Actions
    [RelayCommand]
    public async Task QuickSetup()
    {

    }

    [RelayCommand]
    public async Task Validate()
    {

    }
}
