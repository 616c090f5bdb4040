namespace TEMImage.Shared.Sections;

/// <summary>How the plotted data is cut into sections: by line, by distance, by section or by measurements.</summary>
public enum SectionNavigationMode
{
    Line = 0,
    Distance = 1,
    Section = 2,
    Measurements = 3,
}
