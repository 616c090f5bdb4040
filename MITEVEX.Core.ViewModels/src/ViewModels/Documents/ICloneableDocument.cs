namespace MITEVEX.Core.ViewModels.ViewModels.Documents;

/// <summary>
/// A document of which the tab manager opens a new instance each time one is asked for, instead of
/// selecting the one already open.
/// </summary>
public interface ICloneableDocument
{
}
