/*
 * Supplies the dex picker's dialog content. Each display string becomes an option in a SourceCache
 * keyed by name, and a view of the cache filtered by DexSearchText is bound to SearchDexes.
 * Options start ticked when their parsed name is in the caller's list, and GetSelectedDexes maps
 * the ticked options back to parsed names. DoYesWork lets the dialog close with Yes at once, and
 * Dispose ends the binding subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Utilities;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields
{
    public partial class HyperLiquidDexSelectionViewModel : ViewModelBase, IDoWorkDialogContent, ICanProceedDialog, IDisposable
    {
        [ObservableProperty] public partial string DexSearchText { get; set; }

        public ObservableCollectionExtended<HyperLiquidDexSelectionOptionViewModel> SearchDexes { get; set; } = new ObservableCollectionExtended<HyperLiquidDexSelectionOptionViewModel>();
        /// <summary>
        /// Keyed by display name, so a repeated display string replaces the earlier option instead
        /// of adding a second one.
        /// </summary>
        SourceCache<HyperLiquidDexSelectionOptionViewModel, string> _dexSourceCache { get; set; } = new SourceCache<HyperLiquidDexSelectionOptionViewModel, string>(dex => dex.Name);
        private CompositeDisposable _disposables = new CompositeDisposable();

        public HyperLiquidDexSelectionViewModel(List<string> dexDisplayStrings, List<string> selectedDexes)
        {
            foreach (var dexDisplayString in dexDisplayStrings)
            {
                // Preselection compares parsed names, e.g. 'Abc (x)' starts ticked when
                // selectedDexes contains 'abc'.
                _dexSourceCache.AddOrUpdate(new HyperLiquidDexSelectionOptionViewModel(dexDisplayString, selectedDexes.Any(x => x == GetDexName(dexDisplayString))));
            }

            // A new predicate is emitted on every DexSearchText change, which makes Filter
            // re-evaluate every option; the predicate reads the property directly.
            var searchFilterPredicate = this.WhenAnyValue(x => x.DexSearchText)
                .Select(filter => new Func<HyperLiquidDexSelectionOptionViewModel, bool>(dex => DoesDexMatchSearch(dex)));

            _dexSourceCache.Connect()
                .Filter(searchFilterPredicate)
                .Bind(SearchDexes)
                .Subscribe()
                .DisposeWith(_disposables);
        }
        private bool DoesDexMatchSearch(HyperLiquidDexSelectionOptionViewModel dex)
        {
            try
            {
                // A blank search shows every option.
                if (string.IsNullOrWhiteSpace(DexSearchText)) return true;

                // Case-insensitive substring match, e.g. 'ab' matches 'Abc (x)'.
                return dex.Name.ToUpper().Contains(DexSearchText.ToUpper());
            }
            catch(Exception e)
            {
                GlobalServices.Logger.Error(e, nameof(DoesDexMatchSearch));
            }
            return false;
        }
        private string GetDexName(string dexDisplayString)
        {
            if (string.IsNullOrEmpty(dexDisplayString)) return string.Empty;

            // Strings without ' (' give an empty name, so such options are never preselected and
            // are left out of GetSelectedDexes.
            if (!dexDisplayString.Contains(" (")) return string.Empty;

            int parenthesisStart = dexDisplayString.IndexOf(" (");

            // Text before the first ' (', lower-cased: 'Abc (x)' gives 'abc'.
            return dexDisplayString.Substring(0, parenthesisStart).ToLower();
        }

        public List<string> GetSelectedDexes()
        {
            // Reads the whole cache rather than SearchDexes, so ticked options hidden by the
            // current search still count.
            return _dexSourceCache.Items.Where(x => x.IsSelected).Select(x => GetDexName(x.Name)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        }

        public Task<DialogResult> DoYesWork()
        {
            // No work is needed, so the result is always Yes.
            return Task.FromResult(DialogResult.Yes);
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
