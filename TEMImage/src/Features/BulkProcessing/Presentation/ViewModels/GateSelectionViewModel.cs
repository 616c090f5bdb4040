using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Features.BulkProcessing.Presentation.ViewModels;
using TEMImage.Lang;

namespace TEMImage.Features.BulkProcessing.Presentation.ViewModels;

/// <summary>
/// A selectable gate chip — one run of the tracked section. It lights up whenever the
/// gates text box contains its number, and typing is reflected back across every chip.
/// </summary>
public sealed partial class GateChipViewModel : ObservableObject
{
    /// <summary>
    /// Raised when the pilot toggles the chip, so the owning selection can keep them in sync.
    /// </summary>
    public event Action<GateChipViewModel>? Toggled;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The 1-based gate number this chip stands for.
    /// </summary>
    public int Number { get; }

    public GateChipViewModel(int number)
    {
        Number = number;
    }

    partial void OnIsSelectedChanged(bool value)
    {
        Toggled?.Invoke(this);
    }
}

/// <summary>
/// The boxed gate selection of the Bulk Processing dialog: the pilot may keep it all
/// (the default) or piece it together from gate chips, and then types the gates wanted.
/// The text box is the source of truth; the chips are synced to it and vice versa.
/// </summary>
public sealed partial class GateSelectionViewModel : ObservableObject
{
    // ',' and ';' as asked, plus whitespace so a pasted "5 6 7" still reads as three gates.
    private static readonly char[] GateSeparators = [',', ';', ' ', '\t', '\n', '\r'];

    // Guards against the text box and the chips chasing each other.
    private bool _syncing;

    [ObservableProperty]
    private string _gatesText = string.Empty;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private int _gateCount;

    public ObservableCollection<GateChipViewModel> Chips { get; } = [];

    /// <summary>
    /// True when every gate chip is lit — the boxed checkbox backing the text box.
    /// </summary>
    public bool AreAllSelected => Chips.Count > 0 && Chips.All(chip => chip.IsSelected);

    /// <summary>
    /// Resets the selection for a section of <paramref name="gateCount"/> gates: every
    /// gate chip, the gates text emptied, and the dialog defaulted to all of them.
    /// </summary>
    /// <param name="gateCount">The section's gate count; pass zero when no gates are known yet.</param>
    public void Reset(int gateCount)
    {
        // Raised while the text and chip list are being rebuilt, so neither the cleared text nor a
        // new chip writes back into the other.
        _syncing = true;
        try
        {
            GatesText = string.Empty;
            Error = null;
            GateCount = Math.Max(0, gateCount);

            // Unsubscribe before clearing, so the discarded chips can no longer write into the
            // gates text.
            DetachChips();
            Chips.Clear();
            // Chips are numbered 1 through GateCount; a zero or negative count leaves the list
            // empty.
            for (int gate = 1; gate <= GateCount; gate++)
            {
                var chip = new GateChipViewModel(gate);
                chip.Toggled += OnChipToggled;
                Chips.Add(chip);
            }
        }
        finally
        {
            _syncing = false;
        }

        // Raised after the guard drops, because replacing the chips changes the checkbox without
        // any chip being toggled.
        OnPropertyChanged(nameof(AreAllSelected));
    }

    /// <summary>
    /// Selects all of the gates (text and chips) or none of them.
    /// </summary>
    /// <param name="selected">True to select every gate; false to clear the selection.</param>
    public void SetAllSelected(bool selected)
    {
        // Each chip set here would otherwise rewrite the text on its own toggle; the text is
        // written once below instead.
        _syncing = true;
        try
        {
            foreach (var chip in Chips)
                chip.IsSelected = selected;

            // Selecting all writes the numbers out, for example "1, 2, 3" for three gates.
            GatesText = selected
                ? string.Join(", ", Chips.Select(chip => chip.Number))
                : string.Empty;
            Error = null;
        }
        finally
        {
            _syncing = false;
        }

        OnPropertyChanged(nameof(AreAllSelected));
    }

    /// <summary>
    /// Reads the typed gates into zero-based indices, flagging anything that is not a
    /// gate number.
    /// </summary>
    /// <param name="indices">The selected zero-based gate indices, sorted and unique.</param>
    /// <returns>False when the text holds invalid tokens; otherwise true, with no indices when the text is empty (every gate is wanted).</returns>
    public bool TryGetGateIndices(out IReadOnlyList<int> indices)
    {
        // The gates are 1-based and come back sorted and distinct, so subtracting one yields
        // sorted, unique zero-based indices, for example "3, 1, 3" becomes [0, 2].
        var (gates, hasInvalidTokens) = ParseGateNumbers(GatesText, GateCount);

        Error = hasInvalidTokens ? FormatError() : null;
        if (hasInvalidTokens)
        {
            indices = [];
            return false;
        }

        // An empty text yields an empty list here, which callers read as every gate.
        indices = gates.Select(number => number - 1).ToList();
        return true;
    }

    partial void OnGatesTextChanged(string value)
    {
        // Text written by the chips or by a reset must not re-light the chips in turn.
        if (_syncing)
            return;

        SyncChipsFromText();
    }

    /// <summary>
    /// Lights up the chips named in the gates text, and flags anything in it that is not
    /// a gate number. An empty text means the pilot has not chosen, so no chip is lit.
    /// </summary>
    private void SyncChipsFromText()
    {
        // The chips still light for the valid gates when other tokens are invalid; only the error
        // flags the rest.
        var (gates, hasInvalidTokens) = ParseGateNumbers(GatesText, GateCount);
        Error = hasInvalidTokens ? FormatError() : null;

        // The checkbox flips while the chips are re-lit; it must not write the text back.
        _syncing = true;
        try
        {
            foreach (var chip in Chips)
                chip.IsSelected = gates.Contains(chip.Number);
        }
        finally
        {
            _syncing = false;
        }

        OnPropertyChanged(nameof(AreAllSelected));
    }

    /// <summary>
    /// Writes a chip toggle back into the gates text box with the canonical format.
    /// </summary>
    /// <param name="chip">The chip the pilot toggled.</param>
    private void OnChipToggled(GateChipViewModel chip)
    {
        if (_syncing)
            return;

        // Ordering gives the canonical text no matter which chip was toggled last, for example
        // toggling 5 then 2 gives "2, 5".
        var gates = Chips.Where(c => c.IsSelected).Select(c => c.Number).OrderBy(number => number);

        _syncing = true;
        try
        {
            GatesText = string.Join(", ", gates);
            // Text built from chips holds only valid gate numbers, so any earlier error is
            // cleared.
            Error = null;
        }
        finally
        {
            _syncing = false;
        }

        OnPropertyChanged(nameof(AreAllSelected));
    }

    /// <summary>
    /// Unsubscribes the chips from this selection before they are replaced.
    /// </summary>
    private void DetachChips()
    {
        foreach (var chip in Chips)
            chip.Toggled -= OnChipToggled;
    }

    private string FormatError()
        => string.Format(CultureInfo.CurrentCulture, Resources.BulkProc_GatesInvalid, GateCount);

    /// <summary>
    /// Splits a gates field into distinct 1-based gate numbers, separators being commas,
    /// semicolons and whitespace in any mix. A token is accepted only when it holds a
    /// whole number between 1 and the section's gate count; any other token — a letter, an
    /// expression such as "2+3", a negative, or a number past the last gate — is reported
    /// back rather than guessed at. Tokens are read in the current culture.
    /// </summary>
    /// <param name="text">The characters the pilot typed.</param>
    /// <param name="gateCount">How many gates the tracked section has.</param>
    /// <returns>The valid gate numbers and whether any offending token was found.</returns>
    internal static (SortedSet<int> Gates, bool HasInvalidTokens) ParseGateNumbers(string? text, int gateCount)
    {
        var gates = new SortedSet<int>();
        // A null or blank field is not an error; it yields no gates, which callers treat as every
        // gate.
        if (string.IsNullOrWhiteSpace(text))
            return (gates, false);

        bool hasInvalidTokens = false;
        // RemoveEmptyEntries lets runs of separators, such as ", " or ";;", count as one break.
        foreach (string token in text.Split(GateSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            // A number past the gate count is rejected, so with zero gates every number token is
            // invalid.
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.CurrentCulture, out int gate)
                && gate >= 1 && gate <= gateCount)
            {
                // A repeated gate is kept once by the set and is not flagged.
                gates.Add(gate);
            }
            else
            {
                hasInvalidTokens = true;
            }
        }

        return (gates, hasInvalidTokens);
    }
}
