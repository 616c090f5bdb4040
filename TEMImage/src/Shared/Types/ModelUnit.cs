namespace TEMImage.Shared.Types;

/// <summary>Unit in which inverted models are shown.</summary>
public enum ModelUnit
{
    Resistivity = 0,
    Conductivity = 1,
}
