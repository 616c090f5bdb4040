using System.Threading.Tasks;

namespace TEMImage.Shared.Interfaces;

/// <summary>Opens modeless windows of one kind and closes them all together.</summary>
public interface IWindowHost<TInfo>
{
    Task ShowAsync(TInfo info);
    void CloseAll();
}
