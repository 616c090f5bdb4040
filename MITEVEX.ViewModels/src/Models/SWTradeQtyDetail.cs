/*
 * Carries the outcome of working out a trade quantity: a status, feedback text and an optional
 * value. Status, Value and Feedback can only be set through the constructor. SuppliedCurrency and
 * Path stay freely settable.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Models;

public class SWTradeQtyDetail
{
    public SWTradeQtyStatus Status { get; private set; }
    public string Feedback { get; private set; } = "";
    
    //This must always be in the base currency of the instrument. 
    public decimal? Value { get; private set; }
    
    public CurrencyType SuppliedCurrency { get; set; }
    
    public string Path { get; set; }= "";
    
    public SWTradeQtyDetail(SWTradeQtyStatus status, decimal? value, string feedback)
    {
        Status = status;
        Value = value;
        Feedback = feedback;
        
    }

    /// <summary>
    /// The default is status None, with no value and empty feedback.
    /// </summary>
    public SWTradeQtyDetail():this( SWTradeQtyStatus.None,null,"")
    {
        
    }
}
