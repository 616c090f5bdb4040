/*
 * Provides a table-cell editor for a decimal amount that edits through a popup. Pressing edit
 * opens the popup (when CanEdit allows) and seeds EditAmount from Amount. Accepting closes the
 * popup and hands the chosen amount to the bound EditTask callback. The constructor watches
 * PopupOpen: on open it builds a fresh PricePickerViewModel for the bound instrument and may wire
 * its select-and-execute button to the accept command, and on close it disposes and clears that
 * picker. Both transitions are skipped while SWInstrumentDTO is null, and exceptions are logged
 * rather than rethrown.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Reactive;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Models.DTO.Public;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.Utilities;
using System;
using System.Threading.Tasks;
using System.Reactive.Linq;

namespace MITEVEX.Views.Controls
{
    public partial class EditableCurrencyCellEditor : TemplatedControl
    {
        /// <summary>
        /// Direct property backed by _editTask rather than the styled value store; AcceptEdit
        /// awaits this callback with the accepted amount.
        /// </summary>
        public static readonly DirectProperty<EditableCurrencyCellEditor, Func<decimal?, Task>> EditTaskProperty =
            AvaloniaProperty.RegisterDirect<EditableCurrencyCellEditor, Func<decimal?, Task>>(
                nameof(EditTask),
                o => o.EditTask,
                (o, v) => o.EditTask = v,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// Working value shown while editing; EditButtonPressed resets it from Amount each time the
        /// edit button is pressed.
        /// </summary>
        public static readonly StyledProperty<decimal?> EditAmountProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, decimal?>(
                nameof(EditAmount),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// Source amount that seeds EditAmount when editing starts.
        /// </summary>
        public static readonly StyledProperty<decimal> AmountProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, decimal>(
                nameof(Amount),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<decimal> IncrementSizeProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, decimal>(
                nameof(IncrementSize),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<string?> CurrencyCodeProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, string?>(
                nameof(CurrencyCode),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<PricePickerViewModel?> PricePickerViewModelProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, PricePickerViewModel?>(
                nameof(PricePickerViewModel),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<SWInstrumentDTO?> SWInstrumentDTOProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, SWInstrumentDTO?>(
                nameof(SWInstrumentDTO),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<decimal?> MinValueProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, decimal?>(
                nameof(MinValue),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<decimal?> MaxValueProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, decimal?>(
                nameof(MaxValue),
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// Defaults to true, so editing starts from the magnitude: an Amount of -12.50 seeds
        /// EditAmount with 12.50, while with false it stays -12.50.
        /// </summary>
        public static readonly StyledProperty<bool> UseAbsoluteEditAmountProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, bool>(
                nameof(UseAbsoluteEditAmount),
                true,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// Defaults to false and only gates opening the popup in EditButtonPressed; it does not
        /// block AcceptEdit.
        /// </summary>
        public static readonly StyledProperty<bool> CanEditProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, bool>(
                nameof(CanEdit),
                false,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        /// <summary>
        /// Every change of this flag runs the constructor's subscription, which creates or disposes
        /// the price picker.
        /// </summary>
        public static readonly StyledProperty<bool> PopupOpenProperty =
            AvaloniaProperty.Register<EditableCurrencyCellEditor, bool>(
                nameof(PopupOpen),
                false,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        private Func<decimal?, Task>? _editTask;

        public Func<decimal?, Task>? EditTask
        {
            get => _editTask;
            // SetAndRaise stores into the field and raises the property-changed notification only
            // when the value actually differs.
            set => SetAndRaise(EditTaskProperty, ref _editTask, value);
        }

        public decimal? EditAmount
        {
            get => GetValue(EditAmountProperty);
            set => SetValue(EditAmountProperty, value);
        }

        public decimal Amount
        {
            get => GetValue(AmountProperty);
            set => SetValue(AmountProperty, value);
        }

        public decimal IncrementSize
        {
            get => GetValue(IncrementSizeProperty);
            set => SetValue(IncrementSizeProperty, value);
        }

        public string? CurrencyCode
        {
            get => GetValue(CurrencyCodeProperty);
            set => SetValue(CurrencyCodeProperty, value);
        }

        public PricePickerViewModel? PricePickerViewModel
        {
            get => GetValue(PricePickerViewModelProperty);
            set => SetValue(PricePickerViewModelProperty, value);
        }

        public SWInstrumentDTO? SWInstrumentDTO
        {
            get => GetValue(SWInstrumentDTOProperty);
            set => SetValue(SWInstrumentDTOProperty, value);
        }

        public decimal? MinValue
        {
            get => GetValue(MinValueProperty);
            set => SetValue(MinValueProperty, value);
        }

        public decimal? MaxValue
        {
            get => GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }

        public bool UseAbsoluteEditAmount
        {
            get => GetValue(UseAbsoluteEditAmountProperty);
            set => SetValue(UseAbsoluteEditAmountProperty, value);
        }

        public bool CanEdit
        {
            get => GetValue(CanEditProperty);
            set => SetValue(CanEditProperty, value);
        }

        public bool PopupOpen
        {
            get => GetValue(PopupOpenProperty);
            set => SetValue(PopupOpenProperty, value);
        }

        public EditableCurrencyCellEditor()
        {
            // WhenAnyValue emits the current value on subscription and then on each change; at
            // construction PopupOpen is false and no instrument is bound yet, so the first
            // emission returns early.
            this.WhenAnyValue(x => x.PopupOpen)
                .Do(popupOpen =>
                {
                    try
                    {
                        // With no instrument the picker is neither created on open nor disposed on
                        // close.
                        if (SWInstrumentDTO == null)
                            return;

                        if (popupOpen)
                        {
                            // A new picker is built on every open, so no picker state carries over
                            // from a previous popup session.
                            PricePickerViewModel = new PricePickerViewModel(SWInstrumentDTO);
                            // Settings are read as a clone at open time, so a changed setting
                            // takes effect on the next open.
                            if (DesktopServices.UISettingsService.GetUISettingsClone().PricingWidgetShowSelectAndExecute)
                            {
                                PricePickerViewModel.ShowSelectAndExecuteButtons = true;
                                // The picker's button invokes the generated AcceptEditCommand,
                                // which closes the popup and runs EditTask with the picked amount.
                                PricePickerViewModel.SelectAndExecuteButtonCommand = AcceptEditCommand;
                            }
                        }
                        else
                        {
                            // Disposed before the property is cleared so the old picker releases
                            // its resources before its last reference is dropped.
                            PricePickerViewModel?.Dispose();
                            PricePickerViewModel = null;
                        }

                    }
                    catch (Exception e)
                    {
                        // The logging call is not awaited because this lambda is synchronous.
                        GlobalServices.Logger.Error(e, ".ctor");
                    }
                })
                .Subscribe();
        }

        /// <summary>
        /// The RelayCommand generator exposes this as EditButtonPressedCommand. EditAmount is
        /// reseeded even when CanEdit is false or the popup is already open.
        /// </summary>
        [RelayCommand]
        private async Task EditButtonPressed()
        {
            try
            {
                if (!PopupOpen && CanEdit)
                {
                    PopupOpen = true;
                }

                var initialAmount = UseAbsoluteEditAmount ? Math.Abs(Amount) : Amount;

                // Assigns only when EditAmount is empty or differs from the seed; for example,
                // with Amount -5 and absolute mode, a null or 3 becomes 5, while an existing 5 is
                // left alone.
                if (!EditAmount.HasValue || EditAmount.Value != initialAmount)
                {
                    EditAmount = initialAmount;
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(EditButtonPressed));
            }
        }

        /// <summary>
        /// Exposed as AcceptEditCommand with a decimal? parameter. Closing the popup first triggers
        /// the picker's disposal before the callback is awaited; with no EditTask bound, the accept
        /// only closes the popup.
        /// </summary>
        [RelayCommand]
        private async Task AcceptEdit(decimal? editAmount)
        {
            try
            {
                PopupOpen = false;

                if (EditTask != null)
                {
                    // Any exception from the callback is caught below and logged, so the caller's
                    // failure never reaches the command.
                    await EditTask(editAmount);
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(AcceptEdit));
            }
        }
    }
}
