/*
 * Immutable line identified by a Guid and a number, with an optional name.
 */
namespace TEMImage.Features.Projects.Domain.Entities;

public class RawStackLine
{
    public Guid Uid { get; }
    public int LineNumber { get; }
    public string Name { get; }
    
    public RawStackLine(Guid uid, int lineNumber, string name)
    {
        Uid = uid;
        LineNumber = lineNumber;
        Name = name;
    }
    
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"Line {LineNumber}" : Name;
    
    public override string ToString() => DisplayName;
}
