/*
 * Factory that opens a new PDF document at the given file path and returns it as an IPdfDocument.
 */
using TEMImage.Features.Export.Data.Types;
using TEMImage.Features.Export.Domain.Interfaces;

namespace TEMImage.Features.Export.Data.Repositories
{
    public class CreatePdf : ICreatePdf
    {
        public IPdfDocument Create(string path)
        {
            return new TEMImage.Features.Export.Data.Types.PdfDocument(path);
        }
    }
}
