/*
 * Holds at most one reset callback, and registering replaces any earlier one. TryResetMainLayout
 * returns false when none is registered, otherwise the callback's own result.
 */
using System;

namespace TEMImage.Shared.UI.Docking;

public sealed class MainDockLayoutService :
    IMainDockLayoutRegistry,
    IMainDockLayoutResetter
{
    private Func<bool>? _resetMainLayout;

    public void RegisterMainLayoutReset(Func<bool> resetMainLayout)
    {
        ArgumentNullException.ThrowIfNull(resetMainLayout);
        _resetMainLayout = resetMainLayout;
    }

    public void UnregisterMainLayoutReset()
    {
        _resetMainLayout = null;
    }

    public bool TryResetMainLayout()
    {
        return _resetMainLayout?.Invoke() ?? false;
    }
}
