using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces
{
	/// <summary>
	/// Transforms a coordinate extent from one Coordinate Reference System (CRS) to another.
	/// </summary>
	public interface ITransformCoordinateExtentUseCase
	{
		/// <summary>
		/// Transforms the given source extent from <paramref name="fromEpsg"/> to <paramref name="toEpsg"/>.
		/// </summary>
		/// <param name="extent">The source coordinate extent in the source CRS.</param>
		/// <param name="fromEpsg">EPSG code of the source Coordinate Reference System.</param>
		/// <param name="toEpsg">EPSG code of the target Coordinate Reference System.</param>
		/// <returns>The transformed coordinate extent in the target CRS.</returns>
		CoordinateExtent TransformExtent(CoordinateExtent extent, int fromEpsg, int toEpsg);
	}
}
