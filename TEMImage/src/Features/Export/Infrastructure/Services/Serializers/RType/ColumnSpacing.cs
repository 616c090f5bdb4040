namespace TEMImage.Features.Export.Infrastructure.Services.Serializers.RType;

public record ColumnSpacing(int Width, bool DoubleSpace = false, bool IsComment = false, bool alignRight = false)
{
    public int Width { get; set; } = Width;
    public bool DoubleSpace { get; set; } = DoubleSpace;
    public bool IsComment { get; set; } = IsComment;
    public bool AlignRight { get; set; } = alignRight;

    /// <summary>
    /// Computes the content width including the comment marker and mandatory spacing.
    /// Mimics sprintf behavior where field width sets a minimum, but content can exceed it.
    /// </summary>
    public int GetContentWidth()
    {
        // Example: Width 10, double-spaced comment column gives 10 + 1 + 2 = 13.
        int spacing = DoubleSpace ? 2 : 1;
        int commentChar = IsComment ? 1 : 0;
        return Width + commentChar + spacing;
    }
}
