/*
 * A disposable PDF document: BeginPage returns a disposable canvas for a page, EndPage finishes
 * it, and Close ends the document.
 */
namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IPdfDocument : IDisposable
{
    void Close();
    IPageCanvas BeginPage();
    void EndPage();
}
