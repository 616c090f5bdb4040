/*
 * Immutable display style for one project, keyed by its Guid: two colors, a point size and a
 * symbol shape. Every value is set once in the constructor and cannot change afterwards.
 */
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Domain.Entities;

public class ProjectTheme
{
    public Guid ProjectUid { get; }
    public ColorValue PrimaryColor { get; }
    public ColorValue SecondaryColor { get; }
    public double PointSize { get; }
    public SymbolTypeEnum Shape { get; }
    
    public ProjectTheme(Guid projectUid, ColorValue primaryColor, ColorValue secondaryColor, double pointSize, SymbolTypeEnum shape)
    {
        ProjectUid = projectUid;
        PrimaryColor = primaryColor;
        SecondaryColor = secondaryColor;
        PointSize = pointSize;
        Shape = shape;
    }
}
