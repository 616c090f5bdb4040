/*
 * Opens the 1D model window with a model, or adds a model to the window if it is open.
 */
namespace TEMImage.Shared.Contracts.Model1dWindow;

public interface IModel1dWindowContract
{
    void OpenWithModel(Model1dWindowDialogInfo model);
    void AddModelIfOpen(Model1dWindowDialogInfo model);
}
