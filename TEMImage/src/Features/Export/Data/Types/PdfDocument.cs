/*
 * Wraps a SkiaSharp PDF document that writes to a file path. BeginPage opens a fixed-size page and
 * returns its canvas wrapped in a PageCanvas, callers match it with EndPage, and Close finishes
 * the file once all pages are drawn.
 */
using TEMImage.Features.Export.Domain.Interfaces;
using System;
using SKColor = SkiaSharp.SKColor;
using SKData = SkiaSharp.SKData;
using SKDocument = SkiaSharp.SKDocument;
using SKEncodedImageFormat = SkiaSharp.SKEncodedImageFormat;
using SKFont = SkiaSharp.SKFont;
using SKImage = SkiaSharp.SKImage;
using SKPaint = SkiaSharp.SKPaint;
using SKPath = SkiaSharp.SKPath;
using SKPoint = SkiaSharp.SKPoint;
using SKRect = SkiaSharp.SKRect;
using SKStrokeCap = SkiaSharp.SKStrokeCap;
using SKStrokeJoin = SkiaSharp.SKStrokeJoin;
using SKTextAlign = SkiaSharp.SKTextAlign;
using SKTypeface = SkiaSharp.SKTypeface;

namespace TEMImage.Features.Export.Data.Types
{
    public class PdfDocument : IPdfDocument, IDisposable
    {
        public const float PageWidth = 595f;
        public const float PageHeight = 842f;
        public const float Margin = 40f;
        public const float Gutter = 16f;
        public const float PixelScale = 2f;
        private SKDocument _document;

        public PdfDocument(string path)
        {
            _document = SKDocument.CreatePdf(path);
        }

        public void Close()
        {
            _document.Close();
        }

        public IPageCanvas BeginPage()
        {
            // Every page gets the same size from the constants above, given in PDF points.
            return new PageCanvas(_document.BeginPage(PageWidth, PageHeight));
        }

        public void EndPage()
        {
            _document.EndPage();
        }

        public static int ToPixels(float value)
        {
            // Doubles a layout length and rounds it to whole pixels, with a minimum of 1: 10.3
            // becomes 21, and 0.2 becomes 1 instead of 0.
            return (int)Math.Max(1, Math.Round(value * PixelScale));
        }

        public void Dispose()
        {
            // The null check lets Dispose run even when no document object is stored.
            _document?.Dispose();
        }
    }
}
