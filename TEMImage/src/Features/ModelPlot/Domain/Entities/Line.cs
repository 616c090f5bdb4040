/*
 * Holds a line's id, number and name, and shows its name, or "Line N" when the name is null or
 * blank.
 */
namespace TEMImage.Features.ModelPlot.Domain.Entities;

public class Line
{
    public int Id { get; }
    public int LineNumber { get; }
    public string Name { get; }

    public Line(int id, int lineNumber, string name)
    {
        Id = id;
        LineNumber = lineNumber;
        Name = name;
    }

    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Name) ? $"Line {LineNumber}" : Name;
    }

    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? $"Line {LineNumber}" : Name;
}
