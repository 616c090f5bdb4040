/*
 * Routes individual ReactiveUI WhenAnyValue calls in view-model code to prebuilt observables,
 * using C# interceptors. Each intercepted call site has a pair of methods. The first is an
 * interceptor tied to one source location by InterceptsLocation, and it forwards only the
 * monitored object. The second is a builder that assembles a one-step property-access expression
 * by reflection. It passes that expression to PluginObservationSource.Choose, together with the
 * property name, a getter delegate and a PropertyObservable over the same property. The class
 * holds no fields, so the pairs share no state and can run in any order. Every call repeats the
 * reflection lookup and builds new expression objects.
 */
#nullable enable
namespace ReactiveUI.Binding.Generated.Interceptors;

/// <summary>
/// The attribute only keeps these members out of code coverage reports and has no effect at run
/// time.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class __ReactiveUIGeneratedBindings
{
	/// <summary>
	/// The compiler replaces the WhenAnyValue invocation at this file, line and column with a call
	/// to the method below. If the target file is edited so that the invocation moves, the location
	/// no longer names a call and compilation fails until the location matches again.
	/// </summary>
	[global::System.Runtime.CompilerServices.InterceptsLocation("/mnt/e/src/crypto-dashboards/virtual-grid/repos/SharpWidgets/SW.Core.ViewModels/ViewModels/Dashboards/Templates/DashboardTemplateSelectorItemViewModel.cs",297 , 34)]
	internal static global::System.IObservable<global::System.Boolean> __Intercept_WhenAnyValue_7FFFEC888545BB02(this global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel, System.Boolean>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
	{
		// The parameter list mirrors the intercepted extension call so the substitution
		// type-checks. Only the monitored object is passed on, because the watched property is
		// fixed in the builder rather than taken from property1 or the caller-info arguments.
		return __WhenAnyValue_7FFFEC888545BB02(objectToMonitor);
	}

	/// <summary>
	/// Builds the IsFavourite observation. Choose receives the property in several forms: as an
	/// expression body, as the name string, as a getter delegate, and inside a PropertyObservable
	/// built from obj with the same name and getter. Each of these must name the same property.
	/// </summary>
	private static global::System.IObservable<global::System.Boolean> __WhenAnyValue_7FFFEC888545BB02(global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel obj)
	{
		// Start expression dump
		var __e = obj;
		// The string "__e" matches the local above only by name. The parameter is never linked to
		// obj, which reaches Choose separately as __e.
		var __p1 = global::System.Linq.Expressions.Expression.Parameter(typeof(global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel), "__e");
		// Looks up the public parameterless getter by its compiled name. The null-forgiving
		// operator only silences the warning. If the property is renamed or not public, GetMethod
		// returns null and Expression.Property throws ArgumentNullException on the first call, not
		// at build time.
		var __l0_m = global::System.Linq.Expressions.Expression.Property(__p1, typeof(global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel).GetMethod("get_IsFavourite", global::System.Type.EmptyTypes)!);
		// Wrapping the access in a typed lambda makes Expression.Lambda check the getter's return
		// type against the Func's Boolean result before the body is taken. Only that body, a
		// single member access on __p1, goes to Choose.
		var __l0 = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel, global::System.Boolean>>(__l0_m , __p1).Body;
		// End expression dump
		return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Boolean>(__e, __l0, "IsFavourite", false,  5 , x => ((global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel)x).IsFavourite,  new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(obj , "IsFavourite", x => ((global::MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates.DashboardTemplateSelectorItemViewModel)x).IsFavourite, true));
	}
	/// <summary>
	/// Each value of this observable is the collection instance returned by the SelectedColumns
	/// getter. The element type given to Choose and to PropertyObservable is therefore the
	/// ObservableCollection type itself.
	/// </summary>
	[global::System.Runtime.CompilerServices.InterceptsLocation("/mnt/e/src/crypto-dashboards/virtual-grid/repos/SharpWidgets/SW.Core.ViewModels/ViewModels/DataGrid/Columns/ChooseColumnsDialogViewModel.cs",98 , 34)]
	internal static global::System.IObservable<global::System.Collections.ObjectModel.ObservableCollection<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel>> __Intercept_WhenAnyValue_00000A8E40932D43(this global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel, System.Collections.ObjectModel.ObservableCollection<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel>>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
	{
		return __WhenAnyValue_00000A8E40932D43(objectToMonitor);
	}

	/// <summary>
	/// SelectedColumns is looked up on ChooseColumnsDialogViewModel itself. For that reason the
	/// parameter, the lambda and both getter casts all use the dialog type, and the plain public
	/// GetMethod overload is enough.
	/// </summary>
	private static global::System.IObservable<global::System.Collections.ObjectModel.ObservableCollection<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel>> __WhenAnyValue_00000A8E40932D43(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel obj)
	{
		// Start expression dump
		var __e = obj;
		var __p1 = global::System.Linq.Expressions.Expression.Parameter(typeof(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel), "__e");
		var __l0_m = global::System.Linq.Expressions.Expression.Property(__p1, typeof(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel).GetMethod("get_SelectedColumns", global::System.Type.EmptyTypes)!);
		var __l0 = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel, System.Collections.ObjectModel.ObservableCollection<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel>>>(__l0_m , __p1).Body;
		// End expression dump
		return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Collections.ObjectModel.ObservableCollection<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel>>(__e, __l0, "SelectedColumns", false,  5 , x => ((global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel)x).SelectedColumns,  new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Collections.ObjectModel.ObservableCollection<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel>>(obj , "SelectedColumns", x => ((global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ChooseColumnsDialogViewModel)x).SelectedColumns, true));
	}
	/// <summary>
	/// Intercepts an IconVisible watch on CoinColumnSettingsViewModel. The bool in the expression
	/// parameter's Func and the Boolean return type are the same type.
	/// </summary>
	[global::System.Runtime.CompilerServices.InterceptsLocation("/mnt/e/src/crypto-dashboards/virtual-grid/repos/SharpWidgets/SW.Core.ViewModels/ViewModels/DataGrid/Columns/CoinColumnSettingsViewModel.cs",64 , 34)]
	internal static global::System.IObservable<global::System.Boolean> __Intercept_WhenAnyValue_7FFFE5C5EF5946CB(this global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
	{
		return __WhenAnyValue_7FFFE5C5EF5946CB(objectToMonitor);
	}

	/// <summary>
	/// Unlike the builders above, this one types the expression parameter and the first getter as
	/// StandardColumnSettingsViewModel, the type the getter is found on. The PropertyObservable's
	/// getter casts to CoinColumnSettingsViewModel instead, matching obj.
	/// </summary>
	private static global::System.IObservable<global::System.Boolean> __WhenAnyValue_7FFFE5C5EF5946CB(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel obj)
	{
		// Start expression dump
		var __e = obj;
		var __p1 = global::System.Linq.Expressions.Expression.Parameter(typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel), "__e");
		// This GetMethod overload searches both public and non-public instance methods. The two
		// default arguments are the binder and the parameter modifiers, and Type.EmptyTypes
		// selects the parameterless getter. A getter that cannot be found still yields null, and
		// Expression.Property then throws.
		var __l0_m = global::System.Linq.Expressions.Expression.Property(__p1, typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel).GetMethod("get_IconVisible",global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, default, global::System.Type.EmptyTypes, default)!);
		// The delegate's argument type must equal __p1's type. Expression.Lambda throws
		// ArgumentException if the two differ, for example if only one of them were changed to
		// CoinColumnSettingsViewModel.
		var __l0 = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, global::System.Boolean>>(__l0_m , __p1).Body;
		// End expression dump
		return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Boolean>(__e, __l0, "IconVisible", false,  5 , x => ((global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel)x).IconVisible,  new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(obj , "IconVisible", x => ((global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel)x).IconVisible, true));
	}
	/// <summary>
	/// Two calls in CurrencyColumnSettingsViewModel are intercepted: this one and the Format watch
	/// below. Each call location gets its own interceptor and builder, told apart only by the hex
	/// suffix in their names.
	/// </summary>
	[global::System.Runtime.CompilerServices.InterceptsLocation("/mnt/e/src/crypto-dashboards/virtual-grid/repos/SharpWidgets/SW.Core.ViewModels/ViewModels/DataGrid/Columns/CurrencyColumnSettingsViewModel.cs",57 , 41)]
	internal static global::System.IObservable<global::System.Boolean> __Intercept_WhenAnyValue_7FFFD374785AD7DB(this global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel, System.Boolean>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
	{
		return __WhenAnyValue_7FFFD374785AD7DB(objectToMonitor);
	}

	/// <summary>
	/// Same shape as the IconVisible builders, but for CurrencyVisible. The name string appears in
	/// both the Choose call and the PropertyObservable, so it must stay in step with the
	/// get_CurrencyVisible lookup.
	/// </summary>
	private static global::System.IObservable<global::System.Boolean> __WhenAnyValue_7FFFD374785AD7DB(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel obj)
	{
		// Start expression dump
		var __e = obj;
		var __p1 = global::System.Linq.Expressions.Expression.Parameter(typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel), "__e");
		// get_CurrencyVisible must be found on StandardColumnSettingsViewModel. The cast in the
		// PropertyObservable getter relies on obj being a CurrencyColumnSettingsViewModel, which
		// the parameter type already requires.
		var __l0_m = global::System.Linq.Expressions.Expression.Property(__p1, typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel).GetMethod("get_CurrencyVisible",global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, default, global::System.Type.EmptyTypes, default)!);
		var __l0 = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, System.Boolean>>(__l0_m , __p1).Body;
		// End expression dump
		return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Boolean>(__e, __l0, "CurrencyVisible", false,  5 , x => ((global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel)x).CurrencyVisible,  new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(obj , "CurrencyVisible", x => ((global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel)x).CurrencyVisible, true));
	}
	/// <summary>
	/// Watches Format, whose values are ColumnFormatting. Choose's generic argument fixes the
	/// result type of the getter delegate and of the PropertyObservable, so all of them must use
	/// this same type.
	/// </summary>
	[global::System.Runtime.CompilerServices.InterceptsLocation("/mnt/e/src/crypto-dashboards/virtual-grid/repos/SharpWidgets/SW.Core.ViewModels/ViewModels/DataGrid/Columns/CurrencyColumnSettingsViewModel.cs",54 , 17)]
	internal static global::System.IObservable<global::VirtualGrid.Avalonia.Utils.ColumnFormatting> __Intercept_WhenAnyValue_7FFFD3744170E007(this global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel, global::VirtualGrid.Avalonia.Utils.ColumnFormatting>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
	{
		return __WhenAnyValue_7FFFD3744170E007(objectToMonitor);
	}

	/// <summary>
	/// The builder for Format. Apart from the property name and its ColumnFormatting type, it
	/// matches the CurrencyVisible builder above, including the cast to
	/// CurrencyColumnSettingsViewModel in the PropertyObservable getter.
	/// </summary>
	private static global::System.IObservable<global::VirtualGrid.Avalonia.Utils.ColumnFormatting> __WhenAnyValue_7FFFD3744170E007(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel obj)
	{
		// Start expression dump
		var __e = obj;
		var __p1 = global::System.Linq.Expressions.Expression.Parameter(typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel), "__e");
		// Format is resolved through the same public-or-non-public instance lookup as the other
		// StandardColumnSettingsViewModel properties.
		var __l0_m = global::System.Linq.Expressions.Expression.Property(__p1, typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel).GetMethod("get_Format",global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, default, global::System.Type.EmptyTypes, default)!);
		var __l0 = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, global::VirtualGrid.Avalonia.Utils.ColumnFormatting>>(__l0_m , __p1).Body;
		// End expression dump
		return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::VirtualGrid.Avalonia.Utils.ColumnFormatting>(__e, __l0, "Format", false,  5 , x => ((global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel)x).Format,  new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::VirtualGrid.Avalonia.Utils.ColumnFormatting>(obj , "Format", x => ((global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel)x).Format, true));
	}
	/// <summary>
	/// The Exchange column counterpart of the Coin IconVisible interceptor. Its body differs only
	/// in the monitored type and in the cast inside the PropertyObservable getter.
	/// </summary>
	[global::System.Runtime.CompilerServices.InterceptsLocation("/mnt/e/src/crypto-dashboards/virtual-grid/repos/SharpWidgets/SW.Core.ViewModels/ViewModels/DataGrid/Columns/ExchangeColumnSettingsViewModel.cs",64 , 34)]
	internal static global::System.IObservable<global::System.Boolean> __Intercept_WhenAnyValue_00002D4F1469029B(this global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
	{
		return __WhenAnyValue_00002D4F1469029B(objectToMonitor);
	}

	/// <summary>
	/// Because the expression is typed on StandardColumnSettingsViewModel, this builder produces
	/// the same expression body as the Coin one. Only obj and the final cast are specific to
	/// ExchangeColumnSettingsViewModel.
	/// </summary>
	private static global::System.IObservable<global::System.Boolean> __WhenAnyValue_00002D4F1469029B(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel obj)
	{
		// Start expression dump
		var __e = obj;
		var __p1 = global::System.Linq.Expressions.Expression.Parameter(typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel), "__e");
		var __l0_m = global::System.Linq.Expressions.Expression.Property(__p1, typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel).GetMethod("get_IconVisible",global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, default, global::System.Type.EmptyTypes, default)!);
		var __l0 = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, global::System.Boolean>>(__l0_m , __p1).Body;
		// End expression dump
		return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Boolean>(__e, __l0, "IconVisible", false,  5 , x => ((global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel)x).IconVisible,  new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(obj , "IconVisible", x => ((global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel)x).IconVisible, true));
	}
	/// <summary>
	/// The Symbol column IconVisible interception. It keeps its own method pair because each
	/// interceptor is bound to one call location and to a parameter type matching that call.
	/// </summary>
	[global::System.Runtime.CompilerServices.InterceptsLocation("/mnt/e/src/crypto-dashboards/virtual-grid/repos/SharpWidgets/SW.Core.ViewModels/ViewModels/DataGrid/Columns/SymbolColumnSettingsViewModel.cs",64 , 34)]
	internal static global::System.IObservable<global::System.Boolean> __Intercept_WhenAnyValue_00000FB42E6395D8(this global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
	{
		return __WhenAnyValue_00000FB42E6395D8(objectToMonitor);
	}

	private static global::System.IObservable<global::System.Boolean> __WhenAnyValue_00000FB42E6395D8(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel obj)
	{
		// Start expression dump
		var __e = obj;
		var __p1 = global::System.Linq.Expressions.Expression.Parameter(typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel), "__e");
		// Each builder repeats this lookup on every call. As a result, a change to the IconVisible
		// getter on StandardColumnSettingsViewModel affects the Coin, Exchange and Symbol watches
		// together.
		var __l0_m = global::System.Linq.Expressions.Expression.Property(__p1, typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel).GetMethod("get_IconVisible",global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, default, global::System.Type.EmptyTypes, default)!);
		var __l0 = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, global::System.Boolean>>(__l0_m , __p1).Body;
		// End expression dump
		return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<global::System.Boolean>(__e, __l0, "IconVisible", false,  5 , x => ((global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel)x).IconVisible,  new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<global::System.Boolean>(obj , "IconVisible", x => ((global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel)x).IconVisible, true));
	}
}
