/*
 * An immutable pair of X and Y coordinates with value equality.
 */
namespace MITEVEX.ViewModels.Models;

public readonly record struct DiagramPoint(double X, double Y);
