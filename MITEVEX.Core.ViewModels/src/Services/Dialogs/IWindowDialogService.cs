/*
 * Opens content in a window, non-modally with Show or modally with ShowDialog. Both return a
 * disposable together with a task. They take an initial size, optional minimum and maximum initial
 * sizes, and a resize flag that is off by default.
 */
using System;
using System.Threading.Tasks;

namespace MITEVEX.Core.ViewModels.Services.Dialogs;

public interface IWindowDialogService
{
    (IDisposable, Task) Show(
        object content,
        DialogSize? initialWindowSize,
        DialogSize? minimumWindowSize = null,
        DialogSize? maximumInitialWindowSize = null,
        bool canResize = false);

    (IDisposable, Task) ShowDialog(
        object content,
        DialogSize? initialWindowSize,
        DialogSize? minimumWindowSize = null,
        DialogSize? maximumInitialWindowSize = null,
        bool canResize = false);
}
