namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Implementations
{
	using TEMImage.Features.DigitalElevationModel.Domain.Entities;
	using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
	using TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

	public class TransformCoodinateExtentUseCase : ITransformCoordinateExtentUseCase
	{
		/// <summary>	Divisions per edge: each edge is sampled at this many plus one evenly spaced points, corners included.	</summary>
		private const int SamplesPerEdge = 8;
		private readonly ICoordinateTransformerFactory _transformerFactory;

		public TransformCoodinateExtentUseCase(ICoordinateTransformerFactory transformerFactory)
		{
			_transformerFactory = transformerFactory;
		}

		/// <summary>
		/// Transforms the given source extent from <paramref name="fromEpsg"/> to <paramref name="toEpsg"/>.
		/// </summary>
		/// <param name="extent">The source coordinate extent in the source CRS.</param>
		/// <param name="fromEpsg">EPSG code of the source Coordinate Reference System.</param>
		/// <param name="toEpsg">EPSG code of the target Coordinate Reference System.</param>
		/// <returns>The transformed coordinate extent in the target CRS.</returns>
		public CoordinateExtent TransformExtent(CoordinateExtent extent, int fromEpsg, int toEpsg)
		{
			return TransformBoundary(extent, _transformerFactory.GetCoordinateTransformer(fromEpsg, toEpsg));
		}

		/// <summary>
		/// Returns the box that encloses the boundary of <paramref name="extent"/> after it has
		/// been transformed by <paramref name="transformer"/>.
		/// </summary>
		/// <remarks>
		/// Projected coordinates are not axis-aligned in geographic coordinates: away from a
		/// meridian that a projection keeps straight, the image of the box's top edge is not the
		/// image of its bottom edge, and a pair of corner transformations misses where that edge
		/// reaches. Sampling the boundary itself keeps the box enclosing it - and a DEM bounded
		/// by the box then holds the polygon - at the cost of a little margin where that edge
		/// bulges out of the true enclosure.
		/// </remarks>
		private static CoordinateExtent TransformBoundary(CoordinateExtent extent,
			ICoordinateTransformer transformer)
		{
			// Starting from infinities lets the first Include set every bound; with no points the
			// box would stay inverted.
			var result = new CoordinateExtent
			{
				XMin = double.PositiveInfinity,
				XMax = double.NegativeInfinity,
				YMin = double.PositiveInfinity,
				YMax = double.NegativeInfinity
			};

			for (int i = 0; i <= SamplesPerEdge; i++)
			{
				// With 8 divisions, t runs 0, 0.125, ... 1, so each edge gives 9 points and each
				// corner is transformed more than once.
				double t = (double)i / SamplesPerEdge;
				double x = extent.XMin + t * (extent.XMax - extent.XMin);
				double y = extent.YMin + t * (extent.YMax - extent.YMin);

				Include(result, transformer.Transform(x, extent.YMin));
				Include(result, transformer.Transform(x, extent.YMax));
				Include(result, transformer.Transform(extent.XMin, y));
				Include(result, transformer.Transform(extent.XMax, y));
			}

			return result;
		}

		/// <summary>Grows <paramref name="extent"/> to include <paramref name="point"/>.</summary>
		private static void Include(CoordinateExtent extent, (double X, double Y) point)
		{
			// Each bound is updated on its own, so a transformed point only ever grows the box.
			extent.XMin = Math.Min(extent.XMin, point.X);
			extent.XMax = Math.Max(extent.XMax, point.X);
			extent.YMin = Math.Min(extent.YMin, point.Y);
			extent.YMax = Math.Max(extent.YMax, point.Y);
		}
	}
}
