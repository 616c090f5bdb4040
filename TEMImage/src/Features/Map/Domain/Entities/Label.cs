/*
 * Immutable text placed at an X and Y position, all set once by the constructor.
 */
namespace TEMImage.Features.Map.Domain.Entities;

public class Label
{
    public Label(double x, double y, string text)
    {
        this.X = x;
        this.Y = y;
        this.Text = text;
    }

    public double X { get; }
    public double Y { get; }
    public string Text { get; }
}
