/*
 * Backs a form that defines a time condition, which fires either a span from now or at an absolute
 * local date and time. Change notifications keep the validation text and flag in step with the
 * mode and date inputs. CreateConditionParameters turns the form into a UTC instant and wraps it
 * for display.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions;

public partial class AddEditTimeConditionViewModel : ViewModelBase, IAddEditConditionViewModel
{
    /// <summary>
    /// Shared by all instances. GetExpiryDateTime treats the first entry, "mins", as minutes and
    /// any other selection as hours.
    /// </summary>
    public static ObservableCollection<string> TimeOptions { get; } = new ObservableCollection<string> { "mins", "hrs" };

    /// <summary>
    /// Defaults for a new condition: relative mode, 30 minutes. The absolute fields are preset to
    /// today and to 30 minutes ahead, so switching modes already shows a filled date and time.
    /// </summary>
    public AddEditTimeConditionViewModel()
    {
        _selectedTimeOption = TimeOptions.First();
        _startInTime = 30;
        _expiryTimeString = DateTime.Now.AddMinutes(30).ToString("HH:mm");
        _expiryDate = DateTime.Now;
        TimeStartIn = true;
    }

    /// <summary>
    /// Fills the same defaults first so the relative fields hold values, then switches to absolute
    /// mode. It splits the stored UTC instant, converted to local time, into the bound date and
    /// "HH:mm" text.
    /// </summary>
    public AddEditTimeConditionViewModel(TimeConditionParameters timeCondition)
    {
    	_selectedTimeOption = TimeOptions.First();
    	_startInTime = 30;
    	_expiryTimeString = DateTime.Now.AddMinutes(30).ToString("HH:mm");
    	_expiryDate = DateTime.Now;
    
    	TimeStartIn = false;
    	var expiryTimeLocal = timeCondition.ConditionTimeUtc.ToLocalTime();
    	// Parse DateTime into bindable UI states
    	ExpiryDate = expiryTimeLocal.Date;
    	ExpiryTimeString = expiryTimeLocal.ToString("HH:mm");
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DateTimeValidationError))] [NotifyPropertyChangedFor(nameof(IsValidDateTime))] private bool _timeStartIn;

    [ObservableProperty] private string _selectedTimeOption;

    [ObservableProperty] private int _startInTime;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DateTimeValidationError))] [NotifyPropertyChangedFor(nameof(IsValidDateTime))] private string _expiryTimeString;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DateTimeValidationError))] [NotifyPropertyChangedFor(nameof(IsValidDateTime))] private DateTime _expiryDate;

    public string? DateTimeValidationError => ExtensionMethods.GetDateTimeValidationError(TimeStartIn, ExpiryDate, ExpiryTimeString);
    public bool IsValidDateTime => (DateTimeValidationError is null);

    public TimeSpan? ExpiryTime
    {
        get
        {
            // Needs two-digit hours and minutes: "09:30" parses to 9 h 30 min, and text that
            // doesn't match yields null.
            if (TimeSpan.TryParseExact(ExpiryTimeString, @"hh\:mm", null, out var parsedTime))
            {
                return parsedTime;
            }
            return null;
        }
    }

    private DateTime? GetExpiryDateTime()
    {
        try
        {
            // Relative mode counts from the current UTC clock and ignores the absolute fields. For
            // example, 30 with "hrs" gives now plus 30 hours.
            if (TimeStartIn)
            {
                if (SelectedTimeOption == TimeOptions.First())
                {
                    return DateTime.UtcNow.AddMinutes(StartInTime);
                }
                return DateTime.UtcNow.AddHours(StartInTime);
            }

            if (!ExpiryTime.HasValue)
                throw new Exception("Expiry time specified is invalid.");

            if (DateTimeValidationError is not null)
                throw new Exception(DateTimeValidationError!);

            // Adds the parsed time of day, such as 14:30, to the chosen local day, then converts
            // that local instant to UTC.
            var dateTimeLocal = ExpiryDate.Date + ExpiryTime.Value;
            return dateTimeLocal.ToUniversalTime();
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(GetExpiryDateTime));
            return null;
        }
    }

    public ConditionParametersViewModelBase CreateConditionParameters()
    {
        var expiryDateTime = GetExpiryDateTime();
        if (!expiryDateTime.HasValue)
            throw new Exception("Could not get expiry date.");
        
        return new TimeConditionParametersViewModel(new TimeConditionParameters() { ConditionTimeUtc = expiryDateTime.Value });
    }
}
