#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Binding.Observables;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

namespace ReactiveUI.Binding.Generated.Interceptors;

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class __ReactiveUIGeneratedBindings
{
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_0000380785BEA110(this global::MITEVEX.Views.Controls.EditableCurrencyCellEditor objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::MITEVEX.Views.Controls.EditableCurrencyCellEditor, bool>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0) => __WhenAnyValue_0000380785BEA110(objectToMonitor);
    static global::System.IObservable<bool> __WhenAnyValue_0000380785BEA110(global::MITEVEX.Views.Controls.EditableCurrencyCellEditor obj)
    {
        var __e = global::System.Linq.Expressions.Expression.Parameter(typeof(global::MITEVEX.Views.Controls.EditableCurrencyCellEditor), "__e");
        return global::ReactiveUI.Binding.Reactive.Observables.PluginObservationSource.Choose<bool>(obj, global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::MITEVEX.Views.Controls.EditableCurrencyCellEditor, bool>>(global::System.Linq.Expressions.Expression.Property(__e, typeof(global::MITEVEX.Views.Controls.EditableCurrencyCellEditor).GetMethod("get_PopupOpen", [])!)
            , [__e]).Body
            , "PopupOpen", false, 5, static __o => ((global::MITEVEX.Views.Controls.EditableCurrencyCellEditor)__o).PopupOpen
            , new global::ReactiveUI.Binding.Reactive.Observables.PropertyObservable<bool>(obj, "PopupOpen", static __o => ((global::MITEVEX.Views.Controls.EditableCurrencyCellEditor)__o).PopupOpen, true));
    }
}
