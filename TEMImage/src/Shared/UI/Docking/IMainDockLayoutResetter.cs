namespace TEMImage.Shared.UI.Docking;

/// <summary>Resets the main window's dock layout from elsewhere, e.g. a floating window's shortcut.</summary>
public interface IMainDockLayoutResetter
{
    bool TryResetMainLayout();
}
