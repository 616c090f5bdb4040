/*
 * Partial-class helpers for the main window that read shared window state (the project, the TEM
 * database and project services, and the per-line online DEM sample cache) rather than keeping
 * their own. Pane display defaults live in a small settings class. A menu lookup matches top-level
 * items by their text header. The task helpers hand back the service calls' tasks without awaiting
 * them, so the caller decides when to await and where exceptions surface. A few small types carry
 * DEM samples and a chosen model with its station between plotting steps.
 */
using Microsoft.Win32;
using MaxRev.Gdal.Core; // For GdalPath (import core class)
using NetTopologySuite.Geometries; // For Map Nts
using Ookii.Dialogs.Wpf;
using LicenseSystem.NetAPI;
using Mapsui;
using Mapsui.Nts;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Tiling;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using static TEMImager.DialogCloser;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using SkiaSharp;
using TEMImager.Exporters;
using TEMImager.Services;
using TEMImager.LocalMap; //Local map for visualisation of GPS data from TEM, this is not for transformation or projection data, it is for presenting lat/long data during acquisition
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Application = System.Windows.Application;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using MapsuiPoint = Mapsui.MPoint;
using Point3D = System.Windows.Media.Media3D.Point3D;
using System.Windows.Media.Media3D;
using OxyPlot.Wpf;
using TEMImager.EM4STM;

using MapsuiMap = Mapsui.Map;
using WpfPoint = System.Windows.Point;


namespace TEMImager
{
    public partial class MainWindow
    {
        // Options for pane display, add more as you create new functions that you want to show or toggle in real time on the main display
        private class PaneSettings
        {
            public string Channel { get; set; } = "LM"; // Default to LM (front coil) if no setting is stored yet
            public bool UseStationData { get; set; } = true; // Default to StationData
            public bool UseDateTimeXAxis { get; set; } = false; // Default to GPS Distance when raw is displayed
        }

        #region New Survey Functions

        /// <summary>
        /// Only the direct Items of root are searched, so submenu entries are never found. Items
        /// that are not MenuItem, or whose Header is not a string (for example a TextBlock), are
        /// skipped. The match is exact and case-sensitive, the first match wins, and null comes
        /// back when nothing matches.
        /// </summary>
        internal static System.Windows.Controls.MenuItem FindMenuItemByHeader(ItemsControl root, string header)
        {
            foreach (object item in root.Items)
            {
                if (item is System.Windows.Controls.MenuItem menuItem
                    && menuItem.Header is string text
                    && text == header)
                {
                    return menuItem;
                }
            }
            return null;
        }

        /// <summary>
        /// True as soon as the project service yields one station stack entry for the line's
        /// number. Any() stops at the first entry rather than counting them all. A null line throws
        /// when LineNumber is read.
        /// </summary>
        private bool LineHasStationData(SurveyLine line)
        {
            return _temProjectService.GetStationStackData(line.LineNumber).Any();
        }

        private System.Threading.Tasks.Task InitializeTemDatabaseTask()
        {
            return _temDatabaseService.InitializeTemDatabaseAsync();
        }

        private System.Threading.Tasks.Task<ProjectInfo> GetProjectInfoTask()
        {
            // A null project name is sent as "Unknown" so the lookup still runs, and "TEM" is
            // always passed as the second argument.
            return _temDatabaseService.GetProjectInfoAsync(project.ProjectName ?? "Unknown", "TEM");
        }

        private System.Threading.Tasks.Task<bool> LoadProjectDataTask()
        {
            return _temProjectService.LoadProjectDataAsync(project.ProjectName);
        }

        #endregion


        #region Transect Forward Loop Data Plotting

        /// <summary>
        /// A record, so two samples with equal distance, timestamp and elevation compare equal by
        /// value.
        /// </summary>
        private sealed record AuxOnlineDemSample(
            double ProfileDistance,
            DateTime TimestampUtc,
            double Elevation);

        private bool HasOnlineDemSamplesForLine(int lineNumber)
        {
            // Gives false when the line has no entry, the stored list is null, or the list is
            // empty. The && chain short-circuits, so Count is never read on a null list.
            return _onlineDemSamplesByLine.TryGetValue(lineNumber, out var samples)
                && samples != null
                && samples.Count > 0;
        }
        /// <summary>
        /// Pairs an inversion model with the station it belongs to. Both are get-only and set once
        /// in the constructor, and neither is checked for null.
        /// </summary>
        private sealed class ContextModelSelection
        {
            public TEMImager.Services.InversionModel Model { get; }
            public TEMImager.Services.StationStackData Station { get; }

            public ContextModelSelection(TEMImager.Services.InversionModel model,
                                         TEMImager.Services.StationStackData station)
            {
                Model = model;
                Station = station;
            }
        }


        #endregion
    }

}
