namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// План подгана в Web Mercator в метрах
/// </summary>
public sealed record ZoomFitPlan(
    double CenterX,
    double CenterY,
    double Resolution,
    double? ZoomOutResolution
);
