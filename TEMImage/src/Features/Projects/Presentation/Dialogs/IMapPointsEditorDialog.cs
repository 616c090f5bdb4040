/*
 * Opens the map points editor over an owner Avalonia window and passes results to a preview
 * callback.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace TEMImage.Features.Projects.Presentation.Dialogs;

public interface IMapPointsEditorDialog
{
    Task<MapPointsEditorResult> ShowAsync(Window owner, MapPointsEditorRequest request, Action<MapPointsEditorResult> onPreview);
}
