/*
 * Defines the persisted user preferences and a single process-wide instance of them. The private
 * constructor fills in defaults for map markers, plot axes, the colorbar, inversion and model bar
 * settings; Instance builds that default object on first use, SetInstance installs a loaded object
 * after normalizing it and clamping the inversion thread count, and ResetToDefaults replaces it
 * with a fresh default. The other settings classes are property bags, except that the
 * interpolation classes repair out-of-range values in EnsureRanges and ColorbarSettings maps a
 * colormap name to an OxyPlot palette. RecordInversionSettings and RemoveInversionSnapshots
 * maintain per-run snapshots in SavedInversions.
 */
using OxyPlot;
using System.Collections.Generic;
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Serialization;
using TEMImager.Services;

namespace TEMImager
{
    ///
    ///  This class contains the core properties for User settings
    /// 
    public class UserSettings
    {
        /// <summary>
        /// Private, so other code cannot call it; Instance and ResetToDefaults use it to build the
        /// default settings.
        /// </summary>
        private UserSettings()
        {
            // Initial zoom and marker sizes; soundings are drawn black, the current line red and
            // the live GPS position blue.
            MapSettings = new MapSettings
            {
                ZoomLevel = 15,
                SizeOfSoundingsMarkers = 2,
                SizeOfCurrentLineMarkers = 2,
                SizeOfLiveGPSMarker = 7,
                ColorOfSoundings = OxyColors.Black,
                ColorOfCurrentLine = OxyColor.FromRgb(255, 0, 0), // Red
                ColorOfLiveGPS = OxyColor.FromRgb(0, 0, 255),
            };

            // The LM and HM panes share the X range -5 to 600 but differ in Y range: 1e-12 to 1e-3
            // for LM, 1e-17 to 1e-5 for HM.
            LM_Plot_AxisSettings = new AxisSettings
            {
                XAxisMin = -5.0,
                XAxisMax = 600.0,
                YAxisMin = 1e-12,
                YAxisMax = 1e-3,
            };

            HM_Plot_AxisSettings = new AxisSettings
            {
                XAxisMin = -5.0,
                XAxisMax = 600.0,
                YAxisMin = 1e-17,
                YAxisMax = 1e-5,
            };

            // The voltage and Rhoa plots share the X minimum 0.000001 but end at 0.05 and 0.01;
            // the Rhoa Y range is 1 to 1000.
            Voltage_Plot_AxisSettings = new AxisSettings
            {
                XAxisMin = 0.000001,
                XAxisMax = 0.05,
                YAxisMin = 1e-17,
                YAxisMax = 1e-5,
            };

            Rhoa_Plot_AxisSettings = new AxisSettings
            {
                XAxisMin = 0.000001,
                XAxisMax = 0.01,
                YAxisMin = 1.0,
                YAxisMax = 1000,
            };

            // Starts on the "Jet" entry of ColormapNames, with a color range of 1 to 1000.
            ColorbarSettings = new ColorbarSettings
            {
                SelectedColormapName = "Jet",
                MinValue = 1,     // More standard for TEM data
                MaxValue = 1000
            };

            // InversionThreadCount defaults to half the logical processors and never below one: 8
            // processors give 4, and a single processor gives 1 because 1 / 2 is 0 in integer
            // division.
            InverseSettings = new InverseSettings
            {
                Nlayers = 20,
                FirstLayer = 1,
                LastDepth = 150,
                LateralSmoothness = 1.3,
                VerticalSmoothness = 2,
                InversionType = "L2",
                InversionConstraint = "LCI",
                StartModelMode = "Auto",
                ManualStartModelResistivity = 40,
                InversionThreadCount = Math.Max(1, Environment.ProcessorCount / 2),
                HorizontalConstraintMode = "Normal",
                VerticalConstraintMode = "Normal",
                LateralConstraintNormType = 2,
                VerticalConstraintNormType = 2,
                LcAutoScale = true,
                LcAutoScalePowerMode = "Auto",
                LcAutoScalePower = 1.0,
                LcElevationRef = false,
                LcRefDistanceMode = "Auto",
                LcRefDistance = 10.0,
                SciMaxDistanceMode = "Auto",
                SciMaxDistance = 150.0
            };

            // The model axis spans X -10 to 500 and Y 1 to 1000; the data fit axis spans X 1 to 10
            // and Y 0 to 4.
            ModelBarSettings = new ModelBarSettings
            {
                ModelBarWidth = 10,
                ShowdatafitAixs = true,
                UseVerticalSmoothing = true,
                ModelaxisSettings = new AxisSettings
                {
                    XAxisMin = -10.0,
                    XAxisMax = 500.0,
                    YAxisMin = 1.0,
                    YAxisMax = 1000.0
                },
                DatafitaxisSettings = new AxisSettings
                {
                    XAxisMin = 1.0,
                    XAxisMax = 10.0,
                    YAxisMin = 0.0,
                    YAxisMax = 4.0
                }
            };
            
            // Applies the same normalization as for loaded settings, so a default object meets the
            // same ranges as one installed through SetInstance.
            SpatialInterpolation ??= new SpatialInterpolationSettings();
            SpatialInterpolation.EnsureRanges();
            IdwSettings ??= new IdwSettings();
            IdwSettings.EnsureRanges();
            KrigingSettings ??= new KrigingSettings();
            KrigingSettings.EnsureRanges();
            SavedInversions ??= new Dictionary<string, InvertedSettings>();
        }

        /// <summary>
        /// Restores missing nullable collections and fixes bad <see cref="TEMImager.SpatialInterpolationSettings"/> values after JSON load.
        /// </summary>
        private void NormalizeLoadedState()
        {
            // Called from SetInstance; a section that is null after loading is replaced by a
            // default object, and the interpolation sections are clamped into range.
            SpatialInterpolation ??= new SpatialInterpolationSettings();
            SpatialInterpolation.EnsureRanges();
            IdwSettings ??= new IdwSettings();
            IdwSettings.EnsureRanges();
            KrigingSettings ??= new KrigingSettings();
            KrigingSettings.EnsureRanges();
            // InverseSettings must be non-null here because SetInstance reads and writes its
            // thread count right after this method returns.
            InverseSettings ??= new InverseSettings();
            SavedInversions ??= new Dictionary<string, InvertedSettings>();
        }

        public bool IsmanualMode { get; set; }

        // Plot preferences
        public AxisSettings LM_Plot_AxisSettings { get; set; }
        public AxisSettings HM_Plot_AxisSettings { get; set; }
        public AxisSettings Voltage_Plot_AxisSettings { get; set; }
        public AxisSettings Rhoa_Plot_AxisSettings { get; set; }
        public ColorbarSettings ColorbarSettings { get; set; }
        public MapSettings MapSettings { get; set; }
        public InverseSettings InverseSettings { get; set; }
        public ModelBarSettings ModelBarSettings { get; set; }
        public DataDisplayMode DataDisplayMode { get; set; }

        // Raw data static pane time axis: when true, Date/Time X axis; when false (default), Elapsed Time (s).
        public bool UseRawDataDateTimeXAxis { get; set; } = false;

        // Remember selected map provider between sessions.
        public Guid? SelectedMapProviderId { get; set; }
        public string SelectedMapProviderName { get; set; }
        public string SelectedMapProviderUrl { get; set; }

        /// <summary>When true, export a GPS timing-lag CSV after each .fix import.</summary>
        public bool ExportGpsLagCsvDuringImport { get; set; } = false;

        /// <summary>
        /// Preferred data type for imports. Default "TEM2Go".
        /// </summary>
        public string PreferredImportDataType { get; set; } = "TEM2Go";

        /// <summary>
        /// Initialized here and recreated in NormalizeLoadedState if set to null, so readers can
        /// use these sections without null checks.
        /// </summary>
        public SpatialInterpolationSettings SpatialInterpolation { get; set; } = new SpatialInterpolationSettings();
        public IdwSettings IdwSettings { get; set; } = new IdwSettings();
        public KrigingSettings KrigingSettings { get; set; } = new KrigingSettings();

        /// <summary>Per–inversion run name: saved 1D inversion parameters when a run completes.</summary>
        public Dictionary<string, InvertedSettings> SavedInversions { get; set; } = new Dictionary<string, InvertedSettings>();

        /// <summary>
        /// When true, map auto-centers on new GPS position. When false, map stays at user-set location.
        /// </summary>
        public bool IsAutoCentreEnabled { get; set; } = true;

        /// <summary>
        /// Station interval in metres.
        /// Default 10.
        /// </summary>
        public double StationInterval { get; set; } = 10.0;

        // Static property and methods for global singleton access
        private static UserSettings _instance;
       

        /// <summary>
        /// Gets the current UserSettings instance, creating a new one if needed
        /// </summary>
        public static UserSettings Instance
        {
            get
            {
                // Builds the default settings lazily on first access; a later SetInstance or
                // ResetToDefaults swaps in a new object, so callers that kept an earlier reference
                // keep the old one.
                if (_instance == null)
                {
                    _instance = new UserSettings();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Sets the global UserSettings instance
        /// </summary>
        /// <param name="settings">The settings instance to use globally</param>
        public static void SetInstance(UserSettings settings)
        {
            // Normalization runs first so InverseSettings is non-null when the thread count is
            // checked below.
            settings.NormalizeLoadedState();
            // Thread count logic, applied whenever settings are set
            int cpuCount = Math.Max(1, Environment.ProcessorCount);
            // cpuCount is at least 1 and defaultThreads is half of it, at least 1. On 8 processors
            // a stored 12 is capped to 8, a stored 3 is kept, and a stored 0 becomes 4.
            int defaultThreads = Math.Max(1, cpuCount / 2);

            // Ensure thread count is valid based on hardware and existing settings
            if (settings.InverseSettings.InversionThreadCount <= 0)
            {
                // Zero or negative counts fall back to the default instead of being capped.
                settings.InverseSettings.InversionThreadCount = defaultThreads;
            }
            else
            {
                // Cap at system hardware limit to prevent CPU thrashing
                settings.InverseSettings.InversionThreadCount = Math.Min(settings.InverseSettings.InversionThreadCount, cpuCount);
            }

            UserSettings userSettings = settings;
            if (userSettings.SavedInversions == null)
                userSettings.SavedInversions = new Dictionary<string, InvertedSettings>();
            // The passed object itself becomes the global instance, so later edits through either
            // reference are shared.
            _instance = settings;
        }

        /// <summary>
        /// Resets the settings to default values
        /// </summary>
        public static void ResetToDefaults()
        {
            // Discards every current value, including SavedInversions, in favour of the
            // constructor defaults.
            _instance = new UserSettings();
        }

        /// <summary>Stores a snapshot of the current inversion settings in <see cref="SavedInversions"/> (one entry per inversion run name). Empty names are ignored.</summary>
        public void RecordInversionSettings(string inversionName, bool copyInversionFolderSelected)
        {
            // Blank names return without recording; a name already present is overwritten, so only
            // the latest run per name is kept.
            if (string.IsNullOrWhiteSpace(inversionName))
                return;
            if (SavedInversions == null)
                SavedInversions = new Dictionary<string, InvertedSettings>();

            // Without InverseSettings the snapshot records the property defaults of a new
            // InverseSettings rather than failing.
            var inv = InverseSettings ?? new InverseSettings();
            // Copies each value instead of keeping the InverseSettings object, so later edits to
            // the live settings leave the snapshot unchanged; InversionMoment, which
            // InverseSettings does not persist, is copied too, and SavedAtUtc stamps the current
            // UTC time.
            var row = new InvertedSettings
            {
                InversionName = inversionName,
                InversionConstraint = inv.InversionConstraint,
                InversionType = inv.InversionType,
                Nlayers = inv.Nlayers,
                FirstLayer = inv.FirstLayer,
                LastDepth = inv.LastDepth,
                LateralSmoothness = inv.LateralSmoothness,
                VerticalSmoothness = inv.VerticalSmoothness,
                InversionMoment = inv.InversionMoment,
                CopyInversionFolderToProject = copyInversionFolderSelected,
                StartModelMode = inv.StartModelMode,
                ManualStartModelResistivity = inv.ManualStartModelResistivity,
                InversionThreadCount = inv.InversionThreadCount,
                HorizontalConstraintMode = inv.HorizontalConstraintMode,
                VerticalConstraintMode = inv.VerticalConstraintMode,
                LateralConstraintNormType = inv.LateralConstraintNormType,
                VerticalConstraintNormType = inv.VerticalConstraintNormType,
                LcAutoScale = inv.LcAutoScale,
                LcAutoScalePowerMode = inv.LcAutoScalePowerMode,
                LcAutoScalePower = inv.LcAutoScalePower,
                LcElevationRef = inv.LcElevationRef,
                LcRefDistanceMode = inv.LcRefDistanceMode,
                LcRefDistance = inv.LcRefDistance,
                SciMaxDistanceMode = inv.SciMaxDistanceMode,
                SciMaxDistance = inv.SciMaxDistance,
                SavedAtUtc = DateTime.UtcNow,
            };
            SavedInversions[inversionName] = row;
        }

        /// <summary>Removes saved snapshots for the given inversion names.</summary>
        public void RemoveInversionSnapshots(IEnumerable<string> inversionNames)
        {
            // A null name list or missing dictionary makes this a no-op; blank names are skipped,
            // and Dictionary.Remove ignores names that have no snapshot.
            if (inversionNames == null || SavedInversions == null)
                return;
            foreach (var name in inversionNames)
            {
                if (!string.IsNullOrWhiteSpace(name))
                    SavedInversions.Remove(name);
            }
        }
    }



    /// <summary>
    /// Holds the X and Y limits for one plot together with the UseManualYAxis flag; it is reused
    /// for the fixed plots, the model bar axes and the per-line overrides.
    /// </summary>
    public class AxisSettings
    {
        public double XAxisMin { get; set; }
        public double XAxisMax { get; set; }
        public double YAxisMin { get; set; }
        public double YAxisMax { get; set; }
        public bool UseManualYAxis { get; set; }
    }

    /// <summary>
    /// Live 1D inversion parameters. The initializers here apply to a bare new InverseSettings,
    /// such as one created in NormalizeLoadedState, where Nlayers, FirstLayer, LastDepth and both
    /// smoothness values stay zero; the UserSettings constructor sets those.
    /// </summary>
    public class InverseSettings
    {
        public int Nlayers { get; set; }
        public double FirstLayer { get; set; }
        public double LastDepth { get; set; }
        public double LateralSmoothness { get; set; }
        public double VerticalSmoothness { get; set; }
        public bool CopyInversionFolderToProject { get; set; }

        public string InversionType { get; set; } = "L2";       // "L2" or "L1"
        public string InversionConstraint { get; set; } = "LCI"; // "SCI" or "LCI"

        /// <summary>
        /// Init start-model mode for 1D inversions.
        /// Supported values: "Auto", "Uniform".
        /// </summary>
        public string StartModelMode { get; set; } = "Auto";

        /// <summary>
        /// Manual uniform start model resistivity in ohm.m.
        /// </summary>
        public double ManualStartModelResistivity { get; set; } = 40.0;

        /// <summary>
        /// Controls how many cores the inversion process should use internally.
        /// Default is dynamically calculated as half of available cores.
        /// </summary>
        public int InversionThreadCount { get; set; } = Math.Max(1, Environment.ProcessorCount / 2);

        /// <summary>
        /// UI mode for horizontal/lateral constraint: "Normal", "Advanced", or "Off".
        /// Horizontal overrides are written only in Advanced mode.
        /// </summary>
        public string HorizontalConstraintMode { get; set; } = "Normal";

        /// <summary>
        /// UI mode for vertical constraint: "Normal", "Advanced", or "Off".
        /// Vertical overrides are written only in Advanced mode.
        /// </summary>
        public string VerticalConstraintMode { get; set; } = "Normal";

        public int LateralConstraintNormType { get; set; } = 2;
        public int VerticalConstraintNormType { get; set; } = 2;
        public bool LcAutoScale { get; set; } = true;
        public string LcAutoScalePowerMode { get; set; } = "Auto";  // "Auto", "Manual"
        public double LcAutoScalePower { get; set; } = 1.0;
        public bool LcElevationRef { get; set; } = false;
        public string LcRefDistanceMode { get; set; } = "Auto";     // "Auto", "Manual"
        public double LcRefDistance { get; set; } = 10.0;
        public string SciMaxDistanceMode { get; set; } = "Auto";    // "Auto", "Manual"
        public double SciMaxDistance { get; set; } = 150.0;

        /// <summary>
        /// Name of the latest inversion run.
        /// </summary>
        public string LastInversionName { get; set; } = string.Empty;

        // Never persisted.
        [JsonIgnore]
        public string InversionMoment { get; set; } = "Both"; // "Late", "Early", "Both"
    }

    /// <summary>
    /// ModelBarWidth, ShowdatafitAixs and UseVerticalSmoothing start at 0 and false here and get
    /// their values from the UserSettings constructor; both axis objects hold all-zero limits until
    /// replaced.
    /// </summary>
    public class ModelBarSettings
    {
        public int ModelBarWidth { get; set; }
        public bool ShowdatafitAixs { get; set; }
        public bool UseVerticalSmoothing { get; set; }
        public bool ShowDoiMask { get; set; } = true;
        /// <summary>Mask opacity as integer percent, 0–100 (e.g. 80 = 80% opaque).</summary>
        public int DoiMaskOpacityPercent { get; set; } = 80;
        public AxisSettings ModelaxisSettings { get; set; } = new AxisSettings();
        public AxisSettings DatafitaxisSettings { get; set; } = new AxisSettings();

        /// <summary>Per-line axis overrides. Key = line number string.</summary>
        public Dictionary<string, AxisSettings> PerLineAxisOverrides { get; set; } = new Dictionary<string, AxisSettings>();
    }



    /// <summary>
    /// This class contains the ColorbarSettings for TEMimager
    /// 
    /// </summary>
    public class ColorbarSettings
    {
        /// <summary>
        /// The constructor fills this with eleven names, and each one has a matching case in
        /// GetSelectedColormap.
        /// </summary>
        public List<string> ColormapNames { get; set; }
        public string SelectedColormapName { get; set; } = "Jet";
        public double MinValue { get; set; }
        public double MaxValue { get; set; }

        public ColorbarSettings()
        {
            ColormapNames = new List<string>();
            InitializeColormapNames();
        }

        private void InitializeColormapNames()
        {
            ColormapNames.Add("Jet");          // Classic rainbow
            ColormapNames.Add("CET-R1");             
            ColormapNames.Add("Turbo");        // Improved rainbow
            ColormapNames.Add("Gist_ncar");    // Softer rainbow palette
            ColormapNames.Add("Rainbow");      // Classic rainbow
            ColormapNames.Add("Viridis");      // Perceptually uniform
            ColormapNames.Add("Plasma");       // High contrast
            ColormapNames.Add("Gray");         // Grayscale
            ColormapNames.Add("Magma");        // Red-yellow
            ColormapNames.Add("Hot");          // Hot colors
           
            ColormapNames.Add("Cool");         // Cool colors
            
        }

        // Function to get the selected colormap
        public OxyPalette GetSelectedColormap()
        {
            // Every palette has 256 colors. Any other name, including null, falls back to the Jet
            // palette from OxyPalettes, not the ExternalPalette version used for "Jet".
            switch (SelectedColormapName)
            {
                case "Jet":
                    return new OxyPalette(ExternalPalette.CreateCustomJetPalette(256));

                case "Turbo":
                    return new OxyPalette(ExternalPalette.CreateTurboPalette(256));

                case "Gist_ncar":
                    return new OxyPalette(ExternalPalette.CreateDistNcarPalette(256));

                case "Rainbow":
                    return new OxyPalette(ExternalPalette.CreateRainbowPalette(256));

                case "Gray":
                    return OxyPalettes.Gray(256);

                case "Viridis":
                    return OxyPalettes.Viridis(256);

                case "Plasma":
                    return OxyPalettes.Plasma(256);

                case "Magma":
                    return OxyPalettes.Magma(256);

                case "CET-R1":
                    return new OxyPalette(ExternalPalette.CreateCetR1Palette(256));

                

                case "Hot":
                    return OxyPalettes.Hot(256);

                

                case "Cool":
                    return OxyPalettes.Cool(256);

               

                default:
                    return OxyPalettes.Jet(256);
            }
        }
    }

    public class MapSettings
    {
        public int ZoomLevel { get; set; }
        public int SizeOfSoundingsMarkers { get; set; }
        public int SizeOfCurrentLineMarkers { get; set; }
        public int SizeOfLiveGPSMarker { get; set; }

        /// <summary>
        /// The three OxyColor properties are written and read through OxyColorJsonConverter.
        /// </summary>
        [JsonConverter(typeof(OxyColorJsonConverter))]
        public OxyColor ColorOfSoundings { get; set; }

        [JsonConverter(typeof(OxyColorJsonConverter))]
        public OxyColor ColorOfCurrentLine { get; set; }

        [JsonConverter(typeof(OxyColorJsonConverter))]
        public OxyColor ColorOfLiveGPS { get; set; }
    }



    /// <summary>Persisted state for Low / High / Voltage interpolation dialogs.</summary>
    public class SpatialInterpolationSettings
    {
        /// <summary>UI schema version of the stored interpolation settings.</summary>
        public int InterpolationUiSchemaVersion { get; set; }

        public double GridResolutionMeters { get; set; } = 10.0;
        public int GridPixelSize { get; set; } = 400;
        public bool UseLogTransform { get; set; } = true;
        public bool ShowSoundings { get; set; }
        public bool ShowInversionPositions { get; set; } = true;
        public string LastInterpolationMethodName { get; set; } = "IDW";
        public int LastInterpolationMethodIndex { get; set; }

        /// <summary>
        /// Replaces out-of-range values with the property defaults; e.g. a GridPixelSize of 8
        /// (below 16) becomes 400 and a GridResolutionMeters of 0 becomes 10.
        /// </summary>
        public void EnsureRanges()
        {
            if (InterpolationUiSchemaVersion < 0)
                InterpolationUiSchemaVersion = 0;
            if (GridResolutionMeters <= 0)
                GridResolutionMeters = 10.0;
            if (GridPixelSize < 16)
                GridPixelSize = 400;
            if (LastInterpolationMethodIndex < 0)
                LastInterpolationMethodIndex = 0;
            // A blank method name reverts to "IDW", while the index is only kept non-negative.
            if (string.IsNullOrWhiteSpace(LastInterpolationMethodName))
                LastInterpolationMethodName = "IDW";
        }
    }

    public class IdwSettings
    {
        public double Power { get; set; } = 1.0;
        public double Radius { get; set; } = 50.0;
        public int MinNeighbors { get; set; } = 1;
        public int MaxNeighbors { get; set; } = 16;

        /// <summary>
        /// Replaces a non-positive Power or Radius with 1 and 50 and raises MinNeighbors to at
        /// least 1.
        /// </summary>
        public void EnsureRanges()
        {
            if (Power <= 0)
                Power = 1.0;
            if (Radius <= 0)
                Radius = 50.0;
            if (MinNeighbors < 1)
                MinNeighbors = 1;
            // MinNeighbors has already been corrected when MaxNeighbors is compared with it; a
            // smaller Max becomes the larger of Min and 16, so Min 5, Max 3 gives 16 and Min 20,
            // Max 10 gives 20.
            if (MaxNeighbors < MinNeighbors)
                MaxNeighbors = Math.Max(MinNeighbors, 16);
        }
    }

    public class KrigingSettings
    {
        public double SearchRadiusMeters { get; set; } = 50.0;
        public int MinNeighbors { get; set; } = 2;
        public int MaxNeighbors { get; set; } = 48;

        /// <summary>
        /// Replaces a non-positive search radius with 50 m and raises MinNeighbors to at least 1.
        /// </summary>
        public void EnsureRanges()
        {
            if (SearchRadiusMeters <= 0)
                SearchRadiusMeters = 50.0;
            if (MinNeighbors < 1)
                MinNeighbors = 1;
            // MinNeighbors has already been corrected when MaxNeighbors is compared with it; a
            // smaller Max becomes the larger of Min and 48, so Min 2, Max 1 gives 48 and Min 60,
            // Max 10 gives 60.
            if (MaxNeighbors < MinNeighbors)
                MaxNeighbors = Math.Max(MinNeighbors, 48);
        }
    }
}
