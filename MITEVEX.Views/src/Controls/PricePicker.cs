/*
 * A templated control that exposes only bindable state for its template: best bid and offer,
 * spread, bid and offer lists of PricePickerViewModelItem, an increment size, and commands for
 * picking a price, showing settings and select-and-execute. It holds no logic of its own, so all
 * behaviour comes from the template and from the commands bound in. Every property is a direct
 * property backed by a private field and SetAndRaise, so assigning a value equal to the current
 * one raises no notification.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Windows.Input;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

using MITEVEX.ViewModels.ViewModels.PriceNVC;

namespace MITEVEX.Views.Controls
{
	public class PricePicker : TemplatedControl
	{
		public PricePicker()
		{				
		}

		/// <summary>
		/// Nullable, so the template can tell an absent price apart from zero.
		/// </summary>
		public static readonly DirectProperty<PricePicker, decimal?> BestBidProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, decimal?>(
				nameof(BestBid),
				o => o.BestBid,
				(o, v) => o.BestBid = v,
				enableDataValidation: false);
		private decimal? _BestBid;
		public decimal? BestBid
		{
			get { return _BestBid; }
			set { SetAndRaise(BestBidProperty, ref _BestBid, value); }
		}

		public static readonly DirectProperty<PricePicker, decimal?> BestOfferProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, decimal?>(
				nameof(BestOffer),
				o => o.BestOffer,
				(o, v) => o.BestOffer = v,
				enableDataValidation: false);

		private decimal? _BestOffer;
		public decimal? BestOffer
		{
			get { return _BestOffer; }
			set { SetAndRaise(BestOfferProperty, ref _BestOffer, value); }
		}

		/// <summary>
		/// Each instance gets its own empty collection, so the template binds to a non-null list
		/// even before Offers is assigned.
		/// </summary>
		private ObservableCollection<PricePickerViewModelItem>? _offers = new ObservableCollection<PricePickerViewModelItem>();

		public static readonly DirectProperty<PricePicker, ObservableCollection<PricePickerViewModelItem>?> OffersProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, ObservableCollection<PricePickerViewModelItem>?>(
				nameof(Offers),
				o => o.Offers,
				(o, v) => o.Offers = v,
				enableDataValidation: false);

		public ObservableCollection<PricePickerViewModelItem>? Offers
		{
			get => _offers;
			set => SetAndRaise(OffersProperty, ref _offers, value);
		}

		/// <summary>
		/// Follows the same rule as Offers: an empty collection per instance, which can be replaced
		/// through Bids.
		/// </summary>
		private ObservableCollection<PricePickerViewModelItem>? _bids = new ObservableCollection<PricePickerViewModelItem>();

		public static readonly DirectProperty<PricePicker, ObservableCollection<PricePickerViewModelItem>?> BidsProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, ObservableCollection<PricePickerViewModelItem>?>(
				nameof(Bids),
				o => o.Bids,
				(o, v) => o.Bids = v,
				enableDataValidation: false);

		public ObservableCollection<PricePickerViewModelItem>? Bids
		{
			get => _bids;
			set => SetAndRaise(BidsProperty, ref _bids, value);
		}

		/// <summary>
		/// Stored independently; nothing here derives Spread from BestBid and BestOffer, so the
		/// binding source must keep them consistent.
		/// </summary>
		public static readonly DirectProperty<PricePicker, decimal?> SpreadProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, decimal?>(
				nameof(Spread),
				o => o.Spread,
				(o, v) => o.Spread = v,
				enableDataValidation: false);

		private decimal? _Spread;
		public decimal? Spread
		{
			get { return _Spread; }
			set { SetAndRaise(SpreadProperty, ref _Spread, value); }
		}

		/// <summary>
		/// Typed as ICommand and never executed by this class; the template decides when it runs
		/// and with what parameter.
		/// </summary>
		public static readonly DirectProperty<PricePicker, ICommand?> PricePickedCommandProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, ICommand?>(
				nameof(PricePickedCommand),
				o => o.PricePickedCommand,
				(o, v) => o.PricePickedCommand = v,
				enableDataValidation: false);

		private ICommand? _pricePickedCommand;
		public ICommand? PricePickedCommand
		{
			get => _pricePickedCommand;
			set => SetAndRaise(PricePickedCommandProperty, ref _pricePickedCommand, value);
		}

		/// <summary>
		/// 0m is both the registered unset value and the backing field's initial value.
		/// </summary>
		public static readonly DirectProperty<PricePicker, decimal> IncrementSizeProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, decimal>(
				nameof(IncrementSize),
				o => o.IncrementSize,
				(o, v) => o.IncrementSize = v,
				0m,
				enableDataValidation: false);

		private decimal _IncrementSize = 0;
		public decimal IncrementSize
		{
			get { return _IncrementSize; }
			set { SetAndRaise(IncrementSizeProperty, ref _IncrementSize, value); }
		}

		/// <summary>
		/// Only stored and raised here; whatever invokes it comes from the template.
		/// </summary>
		public static readonly DirectProperty<PricePicker, ICommand?> ShowSettingsCommandProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, ICommand?>(
				nameof(ShowSettingsCommand),
				o => o.ShowSettingsCommand,
				(o, v) => o.ShowSettingsCommand = v,
				enableDataValidation: false);

		private ICommand? _showSettingsCommand;
		public ICommand? ShowSettingsCommand
		{
			get => _showSettingsCommand;
			set => SetAndRaise(ShowSettingsCommandProperty, ref _showSettingsCommand, value);
		}

		/// <summary>
		/// No unset value is given, so the property and its field both default to false.
		/// </summary>
		public static readonly DirectProperty<PricePicker, bool> ShowSelectAndExecuteButtonsProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, bool>(
				nameof(ShowSelectAndExecuteButtons),
				o => o.ShowSelectAndExecuteButtons,
				(o, v) => o.ShowSelectAndExecuteButtons = v,
				enableDataValidation: false);

		private bool _showSelectAndExecuteButtons;
		public bool ShowSelectAndExecuteButtons
		{
			get => _showSelectAndExecuteButtons;
			set => SetAndRaise(ShowSelectAndExecuteButtonsProperty, ref _showSelectAndExecuteButtons, value);
		}

		/// <summary>
		/// Paired with ShowSelectAndExecuteButtons; like the other commands, it is only held for
		/// the template to bind to.
		/// </summary>
		public static readonly DirectProperty<PricePicker, ICommand?> SelectAndExecuteButtonCommandProperty =
			AvaloniaProperty.RegisterDirect<PricePicker, ICommand?>(
				nameof(SelectAndExecuteButtonCommand),
				o => o.SelectAndExecuteButtonCommand,
				(o, v) => o.SelectAndExecuteButtonCommand = v,
				enableDataValidation: false);

		private ICommand? _selectAndExecuteButtonCommand;
		public ICommand? SelectAndExecuteButtonCommand
		{
			get => _selectAndExecuteButtonCommand;
			set => SetAndRaise(SelectAndExecuteButtonCommandProperty, ref _selectAndExecuteButtonCommand, value);
		}
	}

	}
