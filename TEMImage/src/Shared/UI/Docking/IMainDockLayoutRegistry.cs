using System;

namespace TEMImage.Shared.UI.Docking;

/// <summary>The main window hands in how its dock layout is reset, and takes it back when it closes.</summary>
public interface IMainDockLayoutRegistry
{
    void RegisterMainLayoutReset(Func<bool> resetMainLayout);
    void UnregisterMainLayoutReset();
}
