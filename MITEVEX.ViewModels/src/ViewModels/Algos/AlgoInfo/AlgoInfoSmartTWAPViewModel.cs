/*
 * Drives a stepped explainer for the Smart TWAP algorithm. NextStage and PreviousStage move Stage,
 * and a Stage subscription refreshes the stage number, the description text and both command
 * guards. Deviation and TotalTimeSpan feed the caption durations, while Deviation alone rebuilds
 * every polyline of a fixed 600 by 300 diagram: a diagonal target line, a deviation band around it
 * that narrows at each end, axis and taper guides, and brace shapes from GetCurlyBracePoints. A
 * separate clock subscription restamps the T0 to Tn time marks each second on the UI scheduler,
 * and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.UIModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo
{
    public partial class AlgoInfoSmartTWAPViewModel : ViewModelBase, IDisposable
    {
        [ObservableProperty] public partial SmartTWAPInfoStage Stage { get; private set; } = SmartTWAPInfoStage.IntroSmartTWAP;
        [ObservableProperty] public partial int StageNumber { get; private set; }
        [ObservableProperty] public partial string MainDescription { get; private set; }

        [ObservableProperty] public partial TimeSpan TotalTimeSpan { get; set; } = TimeSpan.FromHours(1);
        [ObservableProperty] public partial string MaxTimeOnBook { get; private set; } = "";
        [ObservableProperty] public partial decimal Deviation { get; set; } = 0.05m;

        [ObservableProperty] public partial bool CanRequestNext { get; private set; } = true;
        [ObservableProperty] public partial bool CanRequestPrevious { get; private set; }


        /// <summary>
        /// Time marks at the start, one third, two thirds and end of TotalTimeSpan, counted from
        /// the current time.
        /// </summary>
        [ObservableProperty] public partial DateTime T0 { get; private set; }
        [ObservableProperty] public partial DateTime T1 { get; private set; }
        [ObservableProperty] public partial DateTime T2 { get; private set; }
        [ObservableProperty] public partial DateTime Tn { get; private set; }


        [ObservableProperty] public partial double DeviationTopOffset { get; private set; }
        [ObservableProperty] public partial double TimeOnBookLeftOffset { get; private set; }
        [ObservableProperty] public partial double TimeOnBookTopOffset { get; private set; }

        [ObservableProperty] public partial DiagramPoint MidPoint { get; private set; }

        [ObservableProperty] public partial double TaperWidth { get; private set; }
        [ObservableProperty] public partial string TaperTime { get; private set; } = "";

        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> BoundaryPoints { get; private set; } = Array.Empty<DiagramPoint>();
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> TargetPoints { get; private set; } = Array.Empty<DiagramPoint>();
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> XAxis { get; private set; } = Array.Empty<DiagramPoint>();

        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> YAxis1 { get; private set; } = Array.Empty<DiagramPoint>();
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> YAxis2 { get; private set; } = Array.Empty<DiagramPoint>();
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> YAxis3 { get; private set; } = Array.Empty<DiagramPoint>();
         
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> TaperStart { get; private set; } = Array.Empty<DiagramPoint>();
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> TaperEnd { get; private set; } = Array.Empty<DiagramPoint>();


        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> DeviationPoints { get; private set; } = Array.Empty<DiagramPoint>();
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> MaxBookTimePoints { get; private set; } = Array.Empty<DiagramPoint>();
       
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> TaperStartPoints { get; private set; } = Array.Empty<DiagramPoint>();
        [ObservableProperty] public partial IReadOnlyList<DiagramPoint> TaperEndPoints { get; private set; } = Array.Empty<DiagramPoint>();


        /// <summary>
        /// Every diagram coordinate below is scaled to this 600 by 300 box.
        /// </summary>
        public int ChartHeight { get; } = 300;
        public int ChartWidth { get; } = 600;


        /// <summary>
        /// This fraction is used three ways: as the width of each end zone (0.1 × 600 = 60), as
        /// part of the band's vertical offset at those zone edges, and as the share of
        /// TotalTimeSpan shown in TaperTime.
        /// </summary>
        private double _setTaper = 0.1;

        private readonly IDisposable _clock;


        public AlgoInfoSmartTWAPViewModel()
        {
            // CombineLatest waits for both sources, and Interval first ticks one second after
            // subscribing. So T0 to Tn keep their default values for the first second. After that,
            // every tick recomputes them from the current time, so the marks roll forward until
            // Dispose.
            _clock = ObservableEx.CombineLatest(this.WhenAnyValue(x => x.TotalTimeSpan), Observable.Interval(TimeSpan.FromSeconds(1))).ObserveOn(RxApp.MainThreadScheduler).Do(x =>
            {
                var start = DateTime.Now;
                var end = start.Add(TotalTimeSpan);
                var sec = TotalTimeSpan.TotalSeconds;
                // With the default one hour, T1 is now + 20 min, T2 is now + 40 min and Tn is now
                // + 60 min. The tick value is ignored, so after the first tick a new TotalTimeSpan
                // restamps the marks at once.
                T0 = start; T1 = start.AddSeconds(sec / 3);
                T2 = start.AddSeconds(sec / 3 * 2); Tn = end;
            }).Subscribe();

            TaperWidth = ChartWidth * _setTaper;

            // WhenAnyValue emits the current Stage on subscribe, so the flags and description
            // start from IntroSmartTWAP. Each flag is set before its command is notified, because
            // the generated CanExecute reads that flag.
            this.WhenAnyValue(x => x.Stage).Do(x =>
            {
                StageNumber = (int)x;
                CanRequestNext = x != SmartTWAPInfoStage.RecommendedBestPracticesForSmartTWAP;
                NextStageCommand.NotifyCanExecuteChanged();
                CanRequestPrevious = x != SmartTWAPInfoStage.IntroSmartTWAP;
                PreviousStageCommand.NotifyCanExecuteChanged();
                MainDescription = x.GetDescription();
            }).Subscribe();

            this.WhenAnyValue(x => x.Deviation, x => x.TotalTimeSpan).Do(_ =>
            {
                UpdateOnTimeChange();
            }).Subscribe();

            // The points depend only on Deviation and the chart constants, so a change of span
            // alone does not redraw them.
            this.WhenAnyValue(x => x.Deviation).Do(_ =>
            {
                UpdatePoints();
            }).Subscribe();
        }


        /// <summary>
        /// At the defaults, Deviation 0.05 of one hour gives 180 s for MaxTimeOnBook, and the taper
        /// 0.1 gives 360 s for TaperTime.
        /// </summary>
        private void UpdateOnTimeChange()
        {
            MaxTimeOnBook = GetTimeTextFromPercentOfTotalTime(Deviation);
            TaperTime = GetTimeTextFromPercentOfTotalTime((decimal)_setTaper);
        }

        private void UpdatePoints()
        {
            var devPercent = (double)Deviation;

            // At Deviation 0.05 the corners are p0 (0,300), p1 (60,255), p2 (540,15), p3 (600,0),
            // p4 (540,45) and p5 (60,285). The diagonal p0–p3 has y 270 at x 60 and y 30 at x 540,
            // so the band sits 15 (0.05 × 300) on either side of it at the zone edges and closes
            // onto the diagonal's endpoints.
            var p0 = new DiagramPoint(0, ChartHeight);
            var p1 = new DiagramPoint(0 + (_setTaper * ChartWidth), ChartHeight - (devPercent + _setTaper) * ChartHeight);
            var p2 = new DiagramPoint(0 + (1 - _setTaper) * ChartWidth, 0 + (_setTaper - devPercent) * ChartHeight);
            var p3 = new DiagramPoint(ChartWidth, 0);

            var p4 = new DiagramPoint(0 + (1 - _setTaper) * ChartWidth, 0 + (devPercent + _setTaper) * ChartHeight);
            var p5 = new DiagramPoint(0 + (_setTaper) * ChartWidth, ChartHeight - (_setTaper - devPercent) * ChartHeight);

            // At the defaults, MidPoint (300,150) anchors two braces: one runs up to devP at y 300
            // × 0.45 = 135, and one runs right to tosP at x 300 + 0.05 × 600 = 330. The offsets
            // are the signed half-spans, −7.5 and 15.
            MidPoint = new DiagramPoint(ChartWidth / 2, ChartHeight / 2);
            var devP = new DiagramPoint(ChartWidth / 2, ChartHeight * (0.5d - devPercent));
            DeviationPoints = GetCurlyBracePoints(devP, MidPoint, BraceDirection.Left);
            DeviationTopOffset = (devP.Y - MidPoint.Y) / 2;

            var tosP = new DiagramPoint(ChartWidth / 2 + (devPercent * ChartWidth), ChartHeight / 2);
            MaxBookTimePoints = GetCurlyBracePoints(MidPoint, tosP, BraceDirection.Down);
            TimeOnBookLeftOffset = (tosP.X - MidPoint.X) / 2;

            // The points run up one edge p0→p3 and back along the other edge p3→p5, which traces
            // the band outline in a single pass.
            BoundaryPoints = [p0, p1, p2, p3, p4, p5];
            TargetPoints = [p0, p3];

            // XAxis runs along y = ChartHeight, so smaller Y is higher here. The guides sit at the
            // top and near one third and two thirds of the height.
            XAxis = [p0, new DiagramPoint(ChartWidth, ChartHeight)];
            YAxis1 = [new DiagramPoint(0, 0), new DiagramPoint(ChartWidth, 0)];
            YAxis2 = [new DiagramPoint(0, ChartHeight / 3), new DiagramPoint(ChartWidth, ChartHeight * 0.33d)];
            YAxis3 = [new DiagramPoint(0, ChartHeight * 2 / 3), new DiagramPoint(ChartWidth, ChartHeight * 0.66d)];
           
            TaperStart = [new DiagramPoint(_setTaper * ChartWidth, 0), new DiagramPoint(_setTaper * ChartWidth, ChartHeight)];
            TaperEnd = [new DiagramPoint(ChartWidth * (1 - _setTaper), 0), new DiagramPoint(ChartWidth * (1 - _setTaper), ChartHeight)];


            // The taper braces span the end zones at mid-height: (0,150) to (60,150) bent Down,
            // and (540,150) to (600,150) bent Up.
            var tsP = new DiagramPoint(0, 0.5 * ChartHeight);
            var lsP = new DiagramPoint(TaperWidth, 0.5 * ChartHeight);
            TaperStartPoints = GetCurlyBracePoints(tsP, lsP, BraceDirection.Down);
            var teP = new DiagramPoint(ChartWidth - TaperWidth, 0.5 * ChartHeight);
            var leP = new DiagramPoint(ChartWidth, 0.5 * ChartHeight);
            TaperEndPoints = GetCurlyBracePoints(teP, leP, BraceDirection.Up);
        }


        private string GetTimeTextFromPercentOfTotalTime(decimal percentage)
        {
            // A zero fraction returns "0s" directly. Any other product is cast to int, which drops
            // fractional seconds: 0.05 × 3600 gives 180 s.
            return percentage == 0 ? "0s" : TimeUtils.GetTimeStringFromSpan(new TimeSpan(0, 0, (int)((double)percentage * TotalTimeSpan.TotalSeconds)));
        }


        private enum BraceDirection { Left, Right, Up, Down }
        /// <summary>
        /// Builds a seven-point brace whose steps along the span are 1, 2, 1, 1, 2 and 1 eighths.
        /// The sideways offsets are 4, 3, 6, 3 and 4, so the tip of 6 falls at the midpoint; Left
        /// and Up use negative offsets. The points advance toward +X or +Y from start, so they meet
        /// end only when end has the larger coordinate. For example, (0,150) to (60,150) Down gives
        /// len 7.5 and the inner points (7.5,154), (22.5,153), (30,156), (37.5,153) and (52.5,154).
        /// </summary>
        private DiagramPoint[] GetCurlyBracePoints(DiagramPoint start, DiagramPoint end, BraceDirection direction)
        {
            if (direction == BraceDirection.Left || direction == BraceDirection.Right)
            {
                int multiplier = direction == BraceDirection.Left ? -1 : 1;
                var len = Math.Abs(end.Y - start.Y) / 8;
                var p0 = start; var p1 = new DiagramPoint(p0.X + multiplier * 4, p0.Y + len); var p2 = new DiagramPoint(p0.X + multiplier * 3, p1.Y + 2 * len);
                var p3 = new DiagramPoint(p0.X + multiplier * 6, p2.Y + len); var p4 = new DiagramPoint(p0.X + multiplier * 3, p3.Y + len);
                var p5 = new DiagramPoint(p0.X + multiplier * 4, p4.Y + 2 * len); var p6 = end;
                return new[] { p0, p1, p2, p3, p4, p5, p6 };
            }
            else
            {
                int multiplier = direction == BraceDirection.Up ? -1 : 1;
                var len = Math.Abs(start.X - end.X) / 8;
                var p0 = start; var p1 = new DiagramPoint(p0.X + len, p0.Y + multiplier * 4); var p2 = new DiagramPoint(p1.X + 2 * len, p0.Y + multiplier * 3);
                var p3 = new DiagramPoint(p2.X + len, p0.Y + multiplier * 6); var p4 = new DiagramPoint(p3.X + len, p0.Y + multiplier * 3);
                var p5 = new DiagramPoint(p4.X + 2 * len, p0.Y + multiplier * 4); var p6 = end;
                return new[] { p0, p1, p2, p3, p4, p5, p6 };
            }
        }


        /// <summary>
        /// The command is disabled at RecommendedBestPracticesForSmartTWAP. Anything thrown by the
        /// assignment is logged through Error_UI instead of propagating.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRequestNext))]
        private void NextStage()
        {
            try
            {
                Stage += 1;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Works like NextStage in reverse and is disabled at IntroSmartTWAP.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRequestPrevious))]
        private void PreviousStage()
        {
            try
            {
                Stage -= 1;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Stops the one-second clock, so the time marks stop rolling forward.
        /// </summary>
        public void Dispose()
        {
            _clock.Dispose();
        }
    }
}
