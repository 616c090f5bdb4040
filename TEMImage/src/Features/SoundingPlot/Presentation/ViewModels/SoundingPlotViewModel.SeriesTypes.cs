/*
 * Defines the private key and tag types the view model uses to identify plot curves and series,
 * plus a helper that appends dashed segment endpoints to an OxyPlot line series.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using SkiaSharp;
using System.Runtime.CompilerServices;
using TEMImage.Features.SoundingPlot;
using TEMImage.Features.SoundingPlot.Domain;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.UI;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.Types;
// 데이터뷰 플로팅


namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels;

public partial class SoundingPlotViewModel : ObservableObject, ISoundingPlotHostViewModel, IDisposable, ISoundingDecayPlotLoader, ISoundingDecayPlot
{
    /// <summary>
    /// Being a record struct gives it value equality, so keys with the same curve id, source and
    /// moment compare equal.
    /// </summary>
    private readonly record struct CurveKey(
        long CurveId,
        SourceType Source,
        MomentType Moment
    );


    private readonly record struct SoundingLineSeriesTag(
        long CurveId,
        SourceType Source,
        MomentType Moment,
        SoundingLineSeriesKind Kind
    );


    /// <summary>
    /// A sealed record class, unlike the other tags, is a reference type and also carries a text
    /// label.
    /// </summary>
    private sealed record SoundingScatterSeriesTag(
        long CurveId,
        SourceType Source,
        MomentType Moment,
        string Label,
        SoundingScatterSeriesKind Kind
    );

    private readonly record struct DataFitColors(OxyColor Low, OxyColor High, OxyColor Forward);

    /// <summary>
    /// Each property is required and init-only, so every grouping and count must be set when the
    /// object is created.
    /// </summary>
    private sealed class BuiltCurveSeriesSet
    {
        public required List<LineSeries> LineSeries { get; init; }
        public required List<Series> OtherSeries { get; init; }
        public required List<ScatterSeries> ScatterSeries { get; init; }
        public required int TotalPoints { get; init; }
        public required int ValidPoints { get; init; }
        public required bool IsEmpty { get; init; }
    }

    /// <summary>
    /// 직전 끝점과 X가 이어지지 않으면 Undefined 점으로 구간을 끊고 p1을 추가한 뒤 p2를 추가함.
    /// </summary>
    internal static void ExpandPointedDashEndpoints(LineSeries series, ref double? lastX, DataPoint p1, DataPoint p2)
    {
        // A new segment starts when there is no previous endpoint or p1.X differs at all from it.
        if (lastX is null || Math.Abs(lastX.Value - p1.X) > 0.0)
        {
            if (series.Points.Count > 0)
            {
                var previous = series.Points[^1];
                // This check keeps two Undefined separators from sitting next to each other.
                if (previous.IsDefined())
                    series.Points.Add(DataPoint.Undefined);
            }

            series.Points.Add(p1);
        }

        // For example, calls (1,2), (2,3), (5,6) give the points 1, 2, 3, Undefined, 5, 6.
        series.Points.Add(p2);
        lastX = p2.X;
    }

}
