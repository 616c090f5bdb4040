/*
 * Wraps a data grid view model as the main and pinned sources and options a TreeDataGrid view
 * binds to. Create dispatches through the model's visitor: a non-generic model gets an empty
 * presentation whose members are all null, while a typed model gets the generic
 * DataGridPresentation<T, TKey, TRow>.
 */
using System;
using Avalonia;
using TreeDataGridCore;
using Avalonia.Controls.Presentation;
using CommunityToolkit.Mvvm.ComponentModel;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.TreeDataGridSupport;

public abstract class DataGridPresentation : ObservableObject, IDisposable
{
    public abstract ITreeDataGridSource? TreeSource { get; }

    public abstract ITreeDataGridSource? PinnedSource { get; }

    public abstract ITreeDataGridPresentationOptions? Options { get; }

    public abstract TreeDataGridPresentation? PinnedPresentation { get; }

    /// <summary>
    /// Null object for models without row typing; Dispose has nothing to release.
    /// </summary>
    private sealed class EmptyPresentation: DataGridPresentation
    {
        public override ITreeDataGridSource? TreeSource => null;
        public override ITreeDataGridSource? PinnedSource => null;
        public override ITreeDataGridPresentationOptions? Options => null;
        public override TreeDataGridPresentation? PinnedPresentation => null;
        public override void Dispose()
        {
        }
    }
    
    private sealed class Factory : IDataGridVisitor<DataGridPresentation>
    {
        public DataGridPresentation Visit(DataGridViewModel model)
        {
            return new EmptyPresentation();
        }

        /// <summary>
        /// Receives the model with its type arguments bound, so the typed presentation is built
        /// without reflection.
        /// </summary>
        public DataGridPresentation Visit<T, TKey, TRow>(DataGridViewModel<T, TKey, TRow> model)
            where T : class where TRow : VirtualizedRowViewModel<T, TKey>
        {
            return new DataGridPresentation<T, TKey, TRow>(model);
        }
    }

    public static DataGridPresentation Create(DataGridViewModel model)
        => model.Accept<DataGridPresentation>(new Factory());

    public abstract void Dispose();
}
