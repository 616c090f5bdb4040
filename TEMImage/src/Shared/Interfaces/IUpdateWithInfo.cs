namespace TEMImage.Shared.Interfaces;

/// <summary>A dialog view model that takes the information the dialog was opened with.</summary>
public interface IUpdateWithInfo
{
    void UpdateInfo(object info);
}
