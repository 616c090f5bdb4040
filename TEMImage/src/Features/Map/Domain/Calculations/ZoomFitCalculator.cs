using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.Map.Domain.Calculations;

/// <summary>
/// Fits the map view around a project extent in Web Mercator metres.
/// </summary>
public static class ZoomFitCalculator
{
    /// <summary>Запас 15 % вокруг точек.</summary>
    private const double MarginFactor = 1.15;

    /// <summary>Минимальный линейный размер экстента, иначе дегенерат.</summary>
    private const double MinExtent = 100.0;

    /// <summary>Отступ для кнопки «Отдалить» очень мелким.</summary>
    private const double ZoomOutMinResFactor = 8;

    /// <summary>Координаты углов экстента проекта в UTM перевести в Web Mercator (EPSG:3857) для отображения на подложке в метрах.</summary>
    public static MapExtent ToWebMercatorExtent(double minX, double minY, double maxX, double maxY, int epsg) 
    {
        var transform = new CoordinateTransform(CoordinateTransform.EPSG(epsg), CoordinateTransform.WebMercator);

        // The returned pair is named lat/lon, but the target is Web Mercator, so both values are
        // metres.
        var (lat1, lon1) = transform.Transform(minX, minY);
        var (lat2, lon2) = transform.Transform(maxX, maxY);

        // Min and max are taken again because the reprojected corners need not keep their order.
        var minLat = Math.Min(lat1, lat2);
        var minLon = Math.Min(lon1, lon2);
        var maxLat = Math.Max(lat1, lat2);
        var maxLon = Math.Max(lon1, lon2);

        // Spans under 100 m are widened by 50 m on each side. A 20 m span becomes 120 m, so a
        // single point still gets a usable view.
        if (maxLat - minLat < MinExtent)
        {
            minLat -= 50;
            maxLat += 50;
        }

        if (maxLon - minLon < MinExtent)
        {
            minLon -= 50;
            maxLon += 50;
        }

        return new MapExtent(minLat, minLon, maxLat, maxLon);
    }

    /// <summary>
    /// Экстент и размер окна в план подгана: по центру экстента и текущей ширине /высоте viewport-а.
    /// </summary>
    /// <param name="extent">Минимальный экстент в 3857</param>
    /// <param name="pixelWidth">Текущая ширина карты в пикселях</param>
    /// <param name="pixelHeight">Текущая высота карты в пикселях</param>
    /// <param name="minResolution">Ограничитель снизу</param>
    public static ZoomFitPlan? ComputeFit(
        MapExtent extent,
        double pixelWidth,
        double pixelHeight,
        double minResolution)
    {
        // A map that is not laid out yet has no size to fit into.
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            return null;
        }

        var width = Math.Max(extent.Width, 1.0);
        var height = Math.Max(extent.Height, 1.0);
        // The larger axis ratio wins so that both axes fit. For example, 1150 m over 1000 px is
        // 1.15 m/px, times 1.15 gives about 1.32.
        var fitResolution = Math.Max(width / pixelWidth, height / pixelHeight) * MarginFactor;

        if (!double.IsFinite(fitResolution) || fitResolution <= 0)
        {
            return null;
        }

        var centerX = extent.MinX + extent.Width / 2.0;
        var centerY = extent.MinY + extent.Height / 2.0;
        var resolution = minResolution > 0 ? Math.Max(fitResolution, minResolution) : fitResolution;
        var zoomOutResolution =
            minResolution > 0
            ? Math.Max(resolution, minResolution * ZoomOutMinResFactor)
            : resolution;

        // A zoom-out step is offered only when it is coarser than the fit resolution.
        double? zoomOut = zoomOutResolution > resolution ? zoomOutResolution : null;

        return new ZoomFitPlan(centerX, centerY, resolution, zoomOut);
    }
}
