using System.Threading.Tasks;
using Avalonia.Controls;

namespace TEMImage.Shared.Interfaces;

/// <summary>A dialog window of one kind, opened with an information object of type <typeparamref name="TInfo"/>.</summary>
public interface IDialog<TInfo>
{
    void ShowDialog(Window owner, TInfo info = default!);
    Task ShowDialogAsync(Window owner, TInfo info = default!);
    TResult ShowDialog<TResult>(Window owner, TInfo info = default!);
    Task<TResult> ShowDialogAsync<TResult>(Window owner, TInfo info = default!);
    bool TryClose();
    bool TryUpdate(TInfo info);
    bool TryShowExisting(Window owner);
}
