/*
 * Creates a PDF document for a file path; the document it returns is disposable.
 */
namespace TEMImage.Features.Export.Domain.Interfaces;

public interface ICreatePdf
{
    IPdfDocument Create(string path);
}
