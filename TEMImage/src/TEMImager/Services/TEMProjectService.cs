/*
 * Keeps one project's survey lines, raw and station stack rows, RxTx specs and inversion models in
 * observable collections, and moves them to and from TEMDataBaseService. LoadProjectDataAsync
 * clears memory and refills it in a fixed order, with survey lines first because raw and station
 * rows are fetched per line. Edits go through Add, Remove and Upsert methods that set
 * HasUnsavedChanges and keep side state in step: a RawDataId index, per-line raw time caches,
 * lists of newly imported rows, and sets of modified lines and modified raw ids. Several save
 * paths read that state, and the heavier ones share a static semaphore and raise IsDbBusy.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SkiaSharp;
using TEMImager.Models;

namespace TEMImager.Services
{
    /// <summary>
    /// PropertyChanged is raised for ProjectName, IsDataLoaded and HasUnsavedChanges through their
    /// setters. IsDbBusy and BusyMessage have no notifying setter, so the gated save methods raise
    /// their notifications by hand. The collections report through their own CollectionChanged
    /// events, which the constructor routes into HasUnsavedChanges.
    /// </summary>
    public class TEMProjectService : INotifyPropertyChanged
    {
        /// <summary>
        /// A sorted snapshot of one line's raw rows, built lazily by GetOrBuildRawTimeCache and
        /// thrown away by InvalidateRawCacheForLine. Items and TimeTicks share indices, so
        /// TimeTicks[i] is Items[i].Timestamp.Ticks. Any change to a line's raw rows, or to their
        /// Timestamp or LineNumber, has to drop the cache, or lookups keep returning the old
        /// snapshot.
        /// </summary>
        private sealed class RawLineTimeCache
        {
            public int LineNumber { get; init; }
            public RawStackData[] Items { get; init; } = Array.Empty<RawStackData>();
            public long[] TimeTicks { get; init; } = Array.Empty<long>();
            /// <summary>
            /// Starts at 0 for a new cache and is written only when a lookup returns a row, so a
            /// miss outside tolerance leaves the previous hint in place.
            /// </summary>
            public int LastIndexHint { get; set; } = 0; // last matched index, used for a quick local refine
        }

        /// <summary>
        /// The constructor rejects null, so every method here calls this instance without a null
        /// check of its own.
        /// </summary>
        public readonly TEMDataBaseService _databaseService;
        /// <summary>
        /// This backing field is public. Writing it directly skips the change check and the
        /// PropertyChanged event that the ProjectName setter raises.
        /// </summary>
        public string _projectName = string.Empty;
        
        public string ProjectName 
        { 
            get => _projectName;
            set 
            {
                if (_projectName != value)
                {
                    _projectName = value;
                    OnPropertyChanged(nameof(ProjectName));
                }
            }
        }
        
        /// <summary>
        /// The row queries GetRawStackData and GetStationStackData return empty sequences while
        /// this is false, and the full, imported and fast saves return false before touching the
        /// database.
        /// </summary>
        public bool _isDataLoaded = false;
        public bool IsDataLoaded 
        { 
            get => _isDataLoaded;
            private set 
            {
                if (_isDataLoaded != value)
                {
                    _isDataLoaded = value;
                    OnPropertyChanged(nameof(IsDataLoaded));
                }
            }
        }
        
        /// <summary>
        /// The constructor's collection handlers set this on every Add, Remove or Clear. The load
        /// and create paths therefore reset it to false explicitly once they have finished filling
        /// the collections.
        /// </summary>
        public bool _hasUnsavedChanges = false;
        public bool HasUnsavedChanges 
        { 
            get => _hasUnsavedChanges;
            private set 
            {
                if (_hasUnsavedChanges != value)
                {
                    _hasUnsavedChanges = value;
                    OnPropertyChanged(nameof(HasUnsavedChanges));
                }
            }
        }

        // Exclusive DB operation gate - ensures only one heavy write/save at a time
        private static readonly SemaphoreSlim _exclusiveDbGate = new SemaphoreSlim(1, 1);
        // Serializes project loads
        private static readonly SemaphoreSlim _loadGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The gated saves set this to true only after they hold _exclusiveDbGate, and clear it in
        /// their finally blocks, so it is true only while one of those saves is running.
        /// </summary>
        public bool IsDbBusy { get; private set; } = false;
        public string BusyMessage { get; private set; } = string.Empty;
        
        /// <summary>
        /// UpsertSurveyLine, LoadSurveyLinesAsync and EnsureUniqueSurveyLines take _surveyLinesLock
        /// before changing this collection. RemoveSurveyLine, GetSurveyLine and the save loop read
        /// or change it without that lock.
        /// </summary>
        public ObservableCollection<SurveyLine> SurveyLines { get; private set; } = new();
        private readonly object _surveyLinesLock = new();
        public ObservableCollection<RawStackData> RawStackData { get; private set; } = new();
        public ObservableCollection<StationStackData> StationStackData { get; private set; } = new();

        public ObservableCollection<RxTxSpecsInfo> RxTxSpecs { get; private set; } = new();
        public ObservableCollection<InversionModel> InversionModels { get; private set; } = new();

        /// <summary>
        /// Filled only by AddRawStackDataRange, whether or not import tracking is on;
        /// AddRawStackData does not add to it. SaveOnlyNewlyImportedDataAsync inserts exactly these
        /// rows and then empties the list.
        /// </summary>
        private List<RawStackData> _newlyImportedRawStackData = new List<RawStackData>();
        private List<StationStackData> _newlyImportedStationStackData = new List<StationStackData>();
        /// <summary>
        /// Line numbers whose station sets need writing. The station saves, the fast save and
        /// SaveModifiedStationsAsync read this set, and lines whose save fails are added back to
        /// it.
        /// </summary>
        private readonly HashSet<int> _modifiedLines = new();
        private readonly object _modifiedLinesLock = new object();
        
        /// <summary>
        /// RawDataId values edited in place. SaveModifiedAsync upserts only these rows when the set
        /// is non-empty.
        /// </summary>
        private readonly HashSet<long> _modifiedRawIds = new();
        private readonly object _modifiedRawIdsLock = new object();
        /// <summary>
        /// Added to only by UpsertRxTxSpecs while tracking is on, and kept free of two entries with
        /// the same content signature.
        /// </summary>
        private List<RxTxSpecsInfo> _newlyImportedRxTxSpecs = new List<RxTxSpecsInfo>();
        /// <summary>
        /// While this list has entries, SaveInversionModelsToDatabaseInternalAsync takes its models
        /// from here instead of from the whole InversionModels collection.
        /// </summary>
        private List<InversionModel> _newlyImportedInversionModels = new List<InversionModel>();
        /// <summary>
        /// Keyed by line number; a line with no raw rows never gets an entry. Access goes through
        /// _rawCacheLock, except in ClearAllData.
        /// </summary>
        private readonly Dictionary<int, RawLineTimeCache> _rawLineTimeCaches = new();
        private readonly object _rawCacheLock = new();

        /// <summary>
        /// Maps RawDataId to the in-memory row. Each add writes with the indexer, so two rows that
        /// share an id leave only the later one in the index.
        /// </summary>
        private readonly Dictionary<long, RawStackData> _rawByIdIndex = new();
        private readonly object _rawByIdLock = new();
        
        /// <summary>
        /// The handlers also fire during Clear and during loads, which is why CreateNewProjectAsync
        /// and LoadProjectDataAsync set HasUnsavedChanges back to false after filling the
        /// collections.
        /// </summary>
        public TEMProjectService(TEMDataBaseService databaseService)
        {
            _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
            
            SurveyLines.CollectionChanged += (s, e) => HasUnsavedChanges = true;
            RawStackData.CollectionChanged += (s, e) => HasUnsavedChanges = true;
            StationStackData.CollectionChanged += (s, e) => HasUnsavedChanges = true;
            InversionModels.CollectionChanged += (s, e) => HasUnsavedChanges = true;
            RxTxSpecs.CollectionChanged += (s, e) => HasUnsavedChanges = true;
        }

        /// <summary>
        /// An empty or whitespace name throws before anything is cleared. Any exception after that
        /// point, including one from schema initialisation, is logged and returned as false. In
        /// that case memory stays empty and IsDataLoaded stays false, because ClearAllData has
        /// already run.
        /// </summary>
        public async Task<bool> CreateNewProjectAsync(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
                throw new ArgumentException("Project name cannot be empty", nameof(projectName));

            try
            {
                // Clearing first also empties the newly imported lists unless an import tracking
                // session is active.
                ClearAllData();
                
                await _databaseService.InitializeTemDatabaseAsync();
                
                ProjectName = projectName;
                IsDataLoaded = true;
                HasUnsavedChanges = false;
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error creating new project: {ex.Message}");
                return false;
            }
        }
        
        
       
        /// <summary>
        /// Loads are serialised through the static _loadGate, so a second call waits until the
        /// first one finishes. When a step throws, the method returns false with IsDataLoaded still
        /// false from ClearAllData. Collections filled before the failing step keep their rows.
        /// </summary>
        public async Task<bool> LoadProjectDataAsync(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
                throw new ArgumentException("Project name cannot be empty", nameof(projectName));

            try
            {
                // Serialize loads to prevent overlapping heavy reads and connection pool exhaustion
                await _loadGate.WaitAsync();
                // ClearAllData runs before ProjectName is set because LoadRxTxSpecsAsync queries
                // by ProjectName and must see the new name.
                ClearAllData();
                ProjectName = projectName;

                await _databaseService.InitializeTemDatabaseAsync();

                // Survey lines have to come first: the raw and station loaders query once per
                // entry in SurveyLines, so stored rows for a line number with no survey line are
                // never loaded. RxTx specs load after them and re-pin the converter's UTM zone.
                await LoadSurveyLinesAsync();
                await LoadRawStackDataAsync();
                await LoadStationStackDataAsync();
                await LoadRxTxSpecsAsync();
                await LoadInversionModelsAsync();

                // Data is now loaded - allow saves to proceed
                IsDataLoaded = true;
                // Every Add during the load fired a collection handler, so the flag is reset only
                // after the last loader has finished.
                HasUnsavedChanges = false;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading project data: {ex.Message}");
                return false;
            }
            finally
            {
                try { _loadGate.Release(); } catch { }
            }
        }
        
        /// <summary>
        /// Runs the steps in sequence and stops at the first exception, which skips the later steps
        /// and leaves HasUnsavedChanges true. Raw rows are all upserted. Stations go through the
        /// ID-preserving per-line path, which holds _exclusiveDbGate only for its own step.
        /// Inversion models take the append-only path.
        /// </summary>
        public async Task<bool> SaveProjectDataAsync()
        {
            if (!IsDataLoaded || string.IsNullOrEmpty(ProjectName))
                return false;

            try
            {
                await SaveSurveyLinesToDatabaseAsync();
                await SaveRawStackDataToDatabaseAsync();
                await SaveStationStackDataToDatabaseAsync();
                await SaveRxTxSpecsToDatabaseAsync();
                await SaveInversionModelsToDatabaseInternalAsync();
                
                HasUnsavedChanges = false;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving project data: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Differs from SaveProjectDataAsync only in passing useInsert, so the whole RawStackData
        /// and StationStackData collections go to the insert calls, not just the rows recorded as
        /// newly imported.
        /// </summary>
        public async Task<bool> SaveImportedDataAsync()
        {
            if (!IsDataLoaded || string.IsNullOrEmpty(ProjectName))
                return false;

            try
            {
                await SaveSurveyLinesToDatabaseAsync();
                
                await SaveRawStackDataToDatabaseAsync(true); // Use insert for efficiency
                await SaveStationStackDataToDatabaseAsync(true); // Use insert for efficiency
                await SaveRxTxSpecsToDatabaseAsync();
                await SaveInversionModelsToDatabaseInternalAsync();
                
                HasUnsavedChanges = false;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving imported data: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Unlike the other saves, this does not check IsDataLoaded. Raw and station rows go to the
        /// insert calls straight from the tracking lists. Inversion models are inserted directly,
        /// without the filtering and per-line skipping of the append-only path.
        /// </summary>
        public async Task<bool> SaveOnlyNewlyImportedDataAsync()
        {
            try
            {
                Console.WriteLine($"SAVE NEW ONLY: About to save {_newlyImportedRawStackData.Count} raw and {_newlyImportedStationStackData.Count} station records");
                
                if (_newlyImportedRawStackData.Any())
                {
                    await _databaseService.InsertRawStackDataAsync(_newlyImportedRawStackData);
                    Console.WriteLine($"SAVE NEW ONLY: Inserted {_newlyImportedRawStackData.Count} new raw records");
                }
                
                if (_newlyImportedStationStackData.Any())
                {
                    await _databaseService.InsertStationStackDataAsync(_newlyImportedStationStackData);
                    Console.WriteLine($"SAVE NEW ONLY: Inserted {_newlyImportedStationStackData.Count} new station records");
                }
                
                // Persist RxTx specs if any were imported that aren't in DB yet
                if (_newlyImportedRxTxSpecs.Any() || this.RxTxSpecs.Any(r => r.RxTxSpecsId <= 0))
                {
                    await SaveRxTxSpecsToDatabaseAsync();
                    Console.WriteLine($"SAVE NEW ONLY: Saved {_newlyImportedRxTxSpecs.Count} new RxTx specs");
                }
                
                if (_newlyImportedInversionModels.Any())
                {
                    await _databaseService.InsertInversionModelAsync(_newlyImportedInversionModels);
                    Console.WriteLine($"SAVE NEW ONLY: Inserted {_newlyImportedInversionModels.Count} new inversion models");
                }
                
                // Survey lines are upserted after the data rows. An exception anywhere above skips
                // this step and the clears below, so the tracking lists keep their rows for
                // another attempt. _newlyImportedInversionModels is not cleared here, so a later
                // append-only save still uses it as its source.
                await SaveSurveyLinesToDatabaseAsync();
                _newlyImportedRawStackData.Clear();
                _newlyImportedStationStackData.Clear();
                _newlyImportedRxTxSpecs.Clear();
                HasUnsavedChanges = false;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving only newly imported data: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Empties every collection, the raw time caches and the RawDataId index. _modifiedLines
        /// and _modifiedRawIds keep their contents, and the UTM zone pinned by LoadRxTxSpecsAsync
        /// stays pinned until the next load. Each Clear fires a collection handler, and the flag is
        /// reset at the end.
        /// </summary>
        public void ClearAllData()
        {
            Console.WriteLine($"CLEAR ALL DATA: Before clearing - SurveyLines={SurveyLines.Count}, RawData={RawStackData.Count}, StationData={StationStackData.Count}");
            
            SurveyLines.Clear();
            RawStackData.Clear();
            StationStackData.Clear();
            RxTxSpecs.Clear();
            InversionModels.Clear();

            // Clear raw time caches and the raw id index
            _rawLineTimeCaches.Clear();
            lock (_rawByIdLock)
            {
                _rawByIdIndex.Clear();
            }

            Console.WriteLine($"CLEAR ALL DATA: After clearing - SurveyLines={SurveyLines.Count}, RawData={RawStackData.Count}, StationData={StationStackData.Count}");

            // Only clear import tracking if we're not in the middle of a TrackImport session
            if (!_isTrackingImports)
            {
                // All four lists are emptied together, so outside a tracking session a reload
                // starts with no pending newly imported rows.
                _newlyImportedRawStackData.Clear();
                _newlyImportedStationStackData.Clear();
                _newlyImportedRxTxSpecs.Clear();
                _newlyImportedInversionModels.Clear();
                Console.WriteLine("CLEAR ALL DATA: Cleared newly imported tracking data");
            }
            else
            {
                Console.WriteLine("CLEAR ALL DATA: Preserved newly imported tracking data (import in progress)");
            }

            // Until a later load or create sets this back to true, the row queries return empty
            // sequences and the full saves return false.
            IsDataLoaded = false;
            HasUnsavedChanges = false;
        }

        // Track import operations to preserve newly imported data during reloads
        private bool _isTrackingImports = false;

        /// <summary>
        /// Empties the four tracking lists and sets the flag. While the flag is set, ClearAllData
        /// keeps the lists, and UpsertRxTxSpecs and the AddInversionModel methods record into them.
        /// The raw and station range adds record into their lists even when the flag is off.
        /// </summary>
        public void StartImportTracking()
        {
            _isTrackingImports = true;
            _newlyImportedRawStackData.Clear();
            _newlyImportedStationStackData.Clear();
            _newlyImportedRxTxSpecs.Clear();
            _newlyImportedInversionModels.Clear();
            Console.WriteLine("IMPORT TRACKING: Started tracking newly imported data");
        }

        /// <summary>
        /// Only the flag changes and the counts are read; the lists keep their rows, so
        /// SaveOnlyNewlyImportedDataAsync can still insert them after tracking stops.
        /// </summary>
        public (int rawCount, int stationCount, int rxTxCount, int inversionCount) StopImportTracking()
        {
            var rawCount = _newlyImportedRawStackData.Count;
            var stationCount = _newlyImportedStationStackData.Count;
            var rxTxCount = _newlyImportedRxTxSpecs.Count;
            var inversionCount = _newlyImportedInversionModels.Count;
            _isTrackingImports = false;
            Console.WriteLine($"IMPORT TRACKING: Stopped tracking - Raw: {rawCount}, Station: {stationCount}, RxTx: {rxTxCount}, Inversions: {inversionCount}");
            return (rawCount, stationCount, rxTxCount, inversionCount);
        }

        
        public void UpsertSurveyLine(SurveyLine surveyLine)
        {
            lock (_surveyLinesLock)
            {
                var existingLines = SurveyLines.Where(s => s.LineNumber == surveyLine.LineNumber).ToList();
                if (existingLines.Count > 0)
                {
                    foreach (var line in existingLines)
                    {
                        SurveyLines.Remove(line);
                    }
                    if (existingLines.Count > 1)
                    {
                        Console.WriteLine($"SURVEYLINES: De-duplicated {existingLines.Count} entries for line {surveyLine.LineNumber}");
                    }
                }
                SurveyLines.Add(surveyLine);
            }
            HasUnsavedChanges = true;
        }
        
        /// <summary>
        /// Returns the first entry with that number, or null when there is none.
        /// </summary>
        public SurveyLine GetSurveyLine(int lineNumber)
        {
            return SurveyLines.FirstOrDefault(s => s.LineNumber == lineNumber);
        }
        
        public void RemoveSurveyLine(int lineNumber)
        {
            // Only the first matching survey line is removed. Every raw and station row of the
            // line goes as well. Unlike RemoveRawStackData, this does not touch _rawByIdIndex or
            // the line's time cache, and RxTx specs and inversion models for the line stay in
            // memory.
            var lineToRemove = SurveyLines.FirstOrDefault(s => s.LineNumber == lineNumber);
            if (lineToRemove != null)
            {
                SurveyLines.Remove(lineToRemove);
            }
            
            var rawDataToRemove = RawStackData.Where(r => r.LineNumber == lineNumber).ToList();
            foreach (var rawData in rawDataToRemove)
            {
                RawStackData.Remove(rawData);
            }
            
            var stationDataToRemove = StationStackData.Where(s => s.LineNumber == lineNumber).ToList();
            foreach (var stationData in stationDataToRemove)
            {
                StationStackData.Remove(stationData);
            }
            
            HasUnsavedChanges = true;
        }
        private async Task LoadSurveyLinesAsync()
        {
            var surveyLines = await _databaseService.GetAllSurveyLinesAsync();
            Console.WriteLine($"LOAD SURVEY LINES: Loading {surveyLines.Count()} lines from database. Current collection has {SurveyLines.Count} lines.");
            
            lock (_surveyLinesLock)
            {
                foreach (var line in surveyLines)
                {
                    var existing = SurveyLines.Where(existing => existing.LineNumber == line.LineNumber).ToList();
                    foreach (var existingLine in existing)
                    {
                        SurveyLines.Remove(existingLine);
                    }
                    // Logs only when more than one entry was replaced; replacing a single earlier
                    // entry happens silently.
                    if (existing.Count > 1)
                    {
                        Console.WriteLine($"LOAD SURVEY LINES: De-duplicated {existing.Count} pre-existing entries for line {line.LineNumber}");
                    }
                    SurveyLines.Add(line);
                }
            }
            
            Console.WriteLine($"LOAD SURVEY LINES: Completed loading. Collection now has {SurveyLines.Count} lines.");
        }
        
        /// <summary>
        /// Keeps the last entry for each LineNumber in collection order and removes the rest.
        /// GroupBy keeps that order within a group, so [3a, 4, 3b] becomes [4, 3b]. The logged
        /// group count includes every line number, not only those that had duplicates.
        /// </summary>
        public void EnsureUniqueSurveyLines()
        {
            lock (_surveyLinesLock)
            {
                if (SurveyLines.Count <= 1)
                {
                    return;
                }
                
                var grouped = SurveyLines.GroupBy(s => s.LineNumber).ToList();
                var duplicatesRemoved = 0;
                
                foreach (var group in grouped)
                {
                    if (group.Count() > 1)
                    {
                        // Entries are compared against the kept one with !=, so every other member
                        // of the group is removed.
                        var lastLine = group.Last();
                        foreach (var line in group)
                        {
                            if (line != lastLine)
                            {
                                SurveyLines.Remove(line);
                                duplicatesRemoved++;
                            }
                        }
                    }
                }
                
                if (duplicatesRemoved > 0)
                {
                    Console.WriteLine($"SURVEYLINES: EnsureUnique removed {duplicatesRemoved} duplicate entries across {grouped.Count} line groups");
                }
            }
        }
        /// <summary>
        /// Makes one sequential upsert call per survey line. SurveyLines must not change while the
        /// loop awaits, because a change makes the enumerator throw and the calling save then
        /// returns false.
        /// </summary>
        private async Task SaveSurveyLinesToDatabaseAsync()
        {
            foreach (var surveyLine in SurveyLines)
            {
                await _databaseService.UpsertSurveyLineAsync(surveyLine);
            }
        }
        /// <summary>
        /// Indexes the row by RawDataId and drops the line's time cache so the next time lookup
        /// sees it. The row is not added to _newlyImportedRawStackData, so
        /// SaveOnlyNewlyImportedDataAsync does not insert it.
        /// </summary>
        public void AddRawStackData(RawStackData rawData)
        {
            Console.WriteLine($"ADD DEBUG: Adding single raw record - Line={rawData.LineNumber}, Station={rawData.StationId}, Channel={rawData.Channel}, Time={rawData.Timestamp}");
            RawStackData.Add(rawData);
            lock (_rawByIdLock)
            {
                _rawByIdIndex[rawData.RawDataId] = rawData;
            }
            InvalidateRawCacheForLine(rawData.LineNumber);
            HasUnsavedChanges = true;
        }
        
        /// <summary>
        /// The input is materialised once, so a lazy source is enumerated a single time. Rows that
        /// share line, station, channel and timestamp are only logged, up to two groups, and are
        /// still all added. Caches are dropped once per distinct line after the loop, not once per
        /// row.
        /// </summary>
        public void AddRawStackDataRange(IEnumerable<RawStackData> rawDataList)
        {
            var dataList = rawDataList.ToList();
            Console.WriteLine($"ADD DEBUG: Adding {dataList.Count} raw records via AddRawStackDataRange");
            
            var duplicateGroups = dataList
                .GroupBy(x => new { x.LineNumber, x.StationId, x.Channel, x.Timestamp })
                .Where(g => g.Count() > 1)
                .ToList();
            
            if (duplicateGroups.Any())
            {
                Console.WriteLine($"ADD DEBUG WARNING: Found {duplicateGroups.Count} duplicate groups in batch being added!");
                foreach (var group in duplicateGroups.Take(2))
                {
                    var key = group.Key;
                    Console.WriteLine($"  Batch Duplicate: Line={key.LineNumber}, Station={key.StationId}, Channel={key.Channel}, Time={key.Timestamp} (Count: {group.Count()})");
                }
            }
            
            foreach (var rawData in dataList)
            {
                // Every row is also recorded as newly imported, whether or not import tracking is
                // on.
                RawStackData.Add(rawData);
                _newlyImportedRawStackData.Add(rawData);
                lock (_rawByIdLock)
                {
                    _rawByIdIndex[rawData.RawDataId] = rawData;
                }
            }
            
            // Invalidate affected lines
            foreach (var lineNumber in dataList.Select(d => d.LineNumber).Distinct())
            {
                InvalidateRawCacheForLine(lineNumber);
            }
            HasUnsavedChanges = true;
        }
        
        /// <summary>
        /// Returns a deferred query ordered by ProfileDistance, so it reads RawStackData when the
        /// caller enumerates it, and a change to the collection during that enumeration throws. A
        /// null or empty channel returns all channels; otherwise the channel must match exactly,
        /// case included.
        /// </summary>
        public IEnumerable<RawStackData> GetRawStackData(int lineNumber, string? channel = null)
        {

            if (RawStackData == null || !IsDataLoaded)
            {
                Console.WriteLine($"GET RAW DATA: RawStackData is null or data not loaded - returning empty collection");
                return Enumerable.Empty<RawStackData>();
            }
            
            var query = RawStackData.Where(r => r != null).Where(r => r.LineNumber == lineNumber);

            if (!string.IsNullOrEmpty(channel))
                query = query.Where(r => r.Channel == channel);

            return query.OrderBy(r => r.ProfileDistance);
        }

        /// <summary>
        /// Looks up the index, not the collection, so a row added straight to RawStackData without
        /// one of the Add methods is not found. Returns null for an unknown id.
        /// </summary>
        public RawStackData GetRawById(long rawDataId)
        {
            lock (_rawByIdLock)
            {
                return _rawByIdIndex.TryGetValue(rawDataId, out var d) ? d : null;
            }
        }

        /// <summary>
        /// Output follows the order of the input ids. Unknown ids are skipped, and an id repeated
        /// in the input returns the same row twice. The whole batch runs under one lock.
        /// </summary>
        public List<RawStackData> GetRawByIds(IEnumerable<long> rawDataIds)
        {
            var list = new List<RawStackData>();
            lock (_rawByIdLock)
            {
                foreach (var id in rawDataIds)
                {
                    if (_rawByIdIndex.TryGetValue(id, out var d))
                    {
                        list.Add(d);
                    }
                }
            }
            return list;
        }

        public void RemoveRawStackData(int lineNumber)
        {
            if (RawStackData == null)
            {
                Console.WriteLine($"REMOVE RAW DATA: RawStackData is null - cannot remove data for line {lineNumber}");
                return;
            }
            
            // The rows are listed before removal because removing while the query is still
            // enumerating RawStackData would throw.
            var dataToRemove = RawStackData.Where(r => r.LineNumber == lineNumber).ToList();
            foreach (var data in dataToRemove)
            {
                RawStackData.Remove(data);
                lock (_rawByIdLock)
                {
                    _rawByIdIndex.Remove(data.RawDataId);
                }
            }
            InvalidateRawCacheForLine(lineNumber);
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Replaces the line's in-memory raw rows with the stored copies, which are appended at the
        /// end of the collection. The Remove and Add calls fire the collection handler, so
        /// HasUnsavedChanges ends up true even though memory now matches the database.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshRawStackDataForLineAsync(int lineNumber)
        {
            if (_databaseService == null)
                return;
            // Remove existing
            var toRemove = RawStackData.Where(r => r.LineNumber == lineNumber).ToList();
            foreach (var r in toRemove)
            {
                RawStackData.Remove(r);
                lock (_rawByIdLock)
                {
                    _rawByIdIndex.Remove(r.RawDataId);
                }
            }
            // Reload from DB using existing project database service
            var loaded = await _databaseService.GetRawStackDataAsync(lineNumber, null, null);
            foreach (var r2 in loaded)
            {
                RawStackData.Add(r2);
                lock (_rawByIdLock)
                {
                    _rawByIdIndex[r2.RawDataId] = r2;
                }
            }
            InvalidateRawCacheForLine(lineNumber);
        }
        /// <summary>
        /// Fetches raw rows once per survey line, so SurveyLines must already be loaded. Each row
        /// is indexed by RawDataId as it is added.
        /// </summary>
        private async Task LoadRawStackDataAsync()
        {
            Console.WriteLine($"LOAD DEBUG: Starting to load raw stack data for {SurveyLines.Count} survey lines");
            var totalLoaded = 0;
            
            foreach (var surveyLine in SurveyLines)
            {
                var rawData = await _databaseService.GetRawStackDataAsync(surveyLine.LineNumber);
                foreach (var data in rawData)
                {
                    RawStackData.Add(data);
                    lock (_rawByIdLock)
                    {
                        _rawByIdIndex[data.RawDataId] = data;
                    }
                    totalLoaded++;
                }
                // Reset time cache per line on load
                InvalidateRawCacheForLine(surveyLine.LineNumber);
            }
            
            Console.WriteLine($"LOAD DEBUG: Completed loading {totalLoaded} total raw records. Collection now has {RawStackData.Count} records.");
        }
        
        /// <summary>
        /// Public so that code which edits a row's Timestamp or LineNumber in place can drop the
        /// stale snapshot. Removing a line with no cache has no effect.
        /// </summary>
        public void InvalidateRawCacheForLine(int lineNumber)
        {
            lock (_rawCacheLock)
            {
                _rawLineTimeCaches.Remove(lineNumber);
            }
        }

        /// <summary>
        /// Returns the cached snapshot or builds one under _rawCacheLock. A line with no raw rows
        /// returns null and nothing is stored, so the next call scans the collection again. OrderBy
        /// is stable, so rows with equal timestamps keep their collection order.
        /// </summary>
        private RawLineTimeCache GetOrBuildRawTimeCache(int lineNumber)
        {
            lock (_rawCacheLock)
            {
                if (_rawLineTimeCaches.TryGetValue(lineNumber, out var existing))
                {
                    return existing;
                }

                var ordered = RawStackData
                    .Where(r => r.LineNumber == lineNumber)
                    .OrderBy(r => r.Timestamp)
                    .ToArray();

                if (ordered.Length == 0)
                {
                    return null;
                }

                // The ticks are copied into a plain long array so Array.BinarySearch can run on it
                // without a comparer.
                var ticks = new long[ordered.Length];
                for (int i = 0; i < ordered.Length; i++)
                {
                    ticks[i] = ordered[i].Timestamp.Ticks;
                }

                var cache = new RawLineTimeCache
                {
                    LineNumber = lineNumber,
                    Items = ordered,
                    TimeTicks = ticks,
                    LastIndexHint = 0
                };
                _rawLineTimeCaches[lineNumber] = cache;
                return cache;
            }
        }

        /// <summary>
        /// Only Ticks are compared, so DateTime.Kind is ignored and the stored timestamps must use
        /// the same clock as targetUtc. Example: with ticks [100, 200, 300] and a target of 260,
        /// the insertion point is 2. The neighbours 200 and 300 differ by 60 and 40, so index 2 is
        /// chosen, and it is returned when the tolerance is at least 40 ticks.
        /// </summary>
        public RawStackData GetNearestRawByUtcTime(int lineNumber, DateTime targetUtc, TimeSpan maxTolerance)
        {
            var cache = GetOrBuildRawTimeCache(lineNumber);
            if (cache == null)
            {
                return null;
            }

            var times = cache.TimeTicks;
            if (times.Length == 0)
            {
                return null;
            }

            var target = targetUtc.Ticks;

            // Binary search for insertion position
            int idx = Array.BinarySearch(times, target);
            if (idx < 0)
            {
                // An exact hit keeps its own index. Otherwise the complement gives the first index
                // whose tick is greater than the target, which is times.Length when the target is
                // past the end.
                idx = ~idx; // bitwise complement gives insertion point
            }

            // Consider neighbors idx-1 and idx
            int i0 = Math.Clamp(idx - 1, 0, times.Length - 1);
            int i1 = Math.Clamp(idx, 0, times.Length - 1);

            long d0 = Math.Abs(times[i0] - target);
            long d1 = Math.Abs(times[i1] - target);

            // On a tie the earlier index wins, so a target of 250 against [200, 300] returns the
            // 200 row.
            int bestIdx = d0 <= d1 ? i0 : i1;
            long bestDiff = Math.Min(d0, d1);

            // Optional local refine using LastIndexHint ± 2
            int hint = cache.LastIndexHint;
            // Scans up to five entries around the previous match and replaces the choice only on a
            // strictly smaller difference, so it never selects a farther row than the neighbour
            // check.
            if (hint >= 0 && hint < times.Length)
            {
                int lo = Math.Max(0, hint - 2);
                int hi = Math.Min(times.Length - 1, hint + 2);
                for (int i = lo; i <= hi; i++)
                {
                    long d = Math.Abs(times[i] - target);
                    if (d < bestDiff)
                    {
                        bestDiff = d;
                        bestIdx = i;
                    }
                }
            }

            // A zero tolerance needs an exact tick match, and a negative tolerance makes every
            // lookup return null. On a miss the hint is left unchanged.
            if (bestDiff > maxTolerance.Ticks)
            {
                return null;
            }

            cache.LastIndexHint = bestIdx;
            return cache.Items[bestIdx];
        }
        /// <summary>
        /// Writes the whole RawStackData collection in one call, or makes no call when it is empty.
        /// Duplicate keys are only reported, with up to three groups logged, and are still sent.
        /// This path does not take _exclusiveDbGate.
        /// </summary>
        private async Task SaveRawStackDataToDatabaseAsync(bool useInsert = false)
        {
            if (RawStackData.Any())
            {
                Console.WriteLine($"SAVE DEBUG: About to save {RawStackData.Count} raw stack data records to database using {(useInsert ? "INSERT" : "UPSERT")}");
                
                // Debug: Check for duplicates in memory before saving
                var duplicateGroups = RawStackData
                    .GroupBy(x => new { x.LineNumber, x.StationId, x.Channel, x.Timestamp })
                    .Where(g => g.Count() > 1)
                    .ToList();
                    
                if (duplicateGroups.Any())
                {
                    Console.WriteLine($"SAVE DEBUG WARNING: Found {duplicateGroups.Count} groups of duplicate records in memory!");
                    foreach (var group in duplicateGroups.Take(3))
                    {
                        var key = group.Key;
                        Console.WriteLine($"  Duplicate: Line={key.LineNumber}, Station={key.StationId}, Channel={key.Channel}, Time={key.Timestamp} (Count: {group.Count()})");
                    }
                }
                
                if (useInsert)
                {
                    await _databaseService.InsertRawStackDataAsync(RawStackData);
                    Console.WriteLine($"SAVE DEBUG: Completed inserting raw stack data");
                }
                else
                {
                    await _databaseService.UpsertRawStackDataAsync(RawStackData);
                    Console.WriteLine($"SAVE DEBUG: Completed upserting raw stack data");
                }
            }
        }
        
        /// <summary>
        /// The row is not recorded as newly imported and its line is not marked modified.
        /// SaveModifiedAsync therefore writes it only if the line is marked with
        /// MarkLineAsModified. A full save writes every line only when no lines are marked.
        /// </summary>
        public void AddStationStackData(StationStackData stationData)
        {
            Console.WriteLine($"ADD DEBUG: Adding single station record - Line={stationData.LineNumber}, Station={stationData.StationId}, Time={stationData.Timestamp}");
            StationStackData.Add(stationData);
            HasUnsavedChanges = true;
        }
        
        /// <summary>
        /// Rows are checked for duplicates on line, station and timestamp, without channel.
        /// Duplicates are logged, up to two groups, and still added. Every row is recorded as newly
        /// imported whether or not tracking is on.
        /// </summary>
        public void AddStationStackDataRange(IEnumerable<StationStackData> stationDataList)
        {
            var dataList = stationDataList.ToList();
            Console.WriteLine($"ADD DEBUG: Adding {dataList.Count} station records via AddStationStackDataRange");
            
            var duplicateGroups = dataList
                .GroupBy(x => new { x.LineNumber, x.StationId, x.Timestamp })
                .Where(g => g.Count() > 1)
                .ToList();
                
            if (duplicateGroups.Any())
            {
                Console.WriteLine($"ADD DEBUG WARNING: Found {duplicateGroups.Count} duplicate groups in station batch being added!");
                foreach (var group in duplicateGroups.Take(2))
                {
                    var key = group.Key;
                    Console.WriteLine($"  Station Batch Duplicate: Line={key.LineNumber}, Station={key.StationId}, Time={key.Timestamp} (Count: {group.Count()})");
                }
            }
            
            foreach (var stationData in dataList)
            {
                StationStackData.Add(stationData);
                _newlyImportedStationStackData.Add(stationData);
            }
            HasUnsavedChanges = true;
        }
        
        /// <summary>
        /// A deferred query ordered by ProfileDistance and then StationId, ignoring case, so
        /// stations at the same distance have a stable order. It returns an empty sequence while no
        /// project is loaded.
        /// </summary>
        public IEnumerable<StationStackData> GetStationStackData(int lineNumber)
        {
            if (StationStackData == null || !IsDataLoaded)
            {
                Console.WriteLine($"GET STATION DATA: StationStackData is null or data not loaded - returning empty collection");
                return Enumerable.Empty<StationStackData>();
            }
            
            return StationStackData
                .Where(s => s.LineNumber == lineNumber)
                .OrderBy(s => s.ProfileDistance)
                .ThenBy(s => s.StationId, StringComparer.OrdinalIgnoreCase);
        }
       
        
        /// <summary>
        /// Reorders a line's stations and rewrites ProfileDistance and TotalSurveyDistance as the
        /// running sum of straight segments. For example, UTM points (0,0), (30,40) and (30,100)
        /// get 0, 50 and 110. A pair without usable coordinates adds nothing, so the later station
        /// repeats the earlier distance. Nothing is marked modified or flagged unsaved.
        /// </summary>
        public void RecalculateProfileDistancesForLine(int lineNumber)
        {
            if (StationStackData == null || !IsDataLoaded)
            {
                return;
            }

            // Existing distances decide the order only when there is more than one station, all
            // values are finite and at least two differ. When every distance is 0, or one is NaN,
            // the stations are ordered by Timestamp instead.
            var stationsOnLine = StationStackData.Where(s => s.LineNumber == lineNumber).ToList();

            // Always prefer re-ordering by existing ProfileDistance when values are finite and vary.
            // Only fall back to timestamp-based ordering when ProfileDistance appears missing/degenerate.
            bool hasUsableDistance = stationsOnLine.Count > 1 &&
                                      stationsOnLine.All(s => double.IsFinite(s.ProfileDistance)) &&
                                      stationsOnLine.Select(s => s.ProfileDistance).Distinct().Count() > 1;

            List<StationStackData> orderedAll = hasUsableDistance
                ? stationsOnLine.OrderBy(s => s.ProfileDistance).ThenBy(s => s.StationId, StringComparer.OrdinalIgnoreCase).ToList()
                : stationsOnLine.OrderBy(s => s.Timestamp).ThenBy(s => s.StationId, StringComparer.OrdinalIgnoreCase).ToList();

            // A line with no stations returns here; a single station falls through and gets
            // distance 0.
            if (orderedAll.Count == 0)
            {
                return;
            }

            double accumulatedDistance = 0.0;
            // The converter is created at most once per call, and only when a segment needs the
            // latitude and longitude route.
            LatLngUTMConverter latLngUtmConverter = null;

            for (int i = 0; i < orderedAll.Count; i++)
            {
                if (i > 0)
                {
                    var prev = orderedAll[i - 1];
                    var curr = orderedAll[i];

                    bool haveSegment = false;
                    double deltaE = 0.0;
                    double deltaN = 0.0;

                    // Prefer station-to-station UTM when both are finite
                    if (double.IsFinite(prev.UtmX) && double.IsFinite(prev.UtmY) &&
                        double.IsFinite(curr.UtmX) && double.IsFinite(curr.UtmY))
                    {
                        deltaE = curr.UtmX - prev.UtmX;
                        deltaN = curr.UtmY - prev.UtmY;
                        haveSegment = true;
                    }
                    // Fallback to geographic delta using lat/lon only if valid and non‑zero
                    else if (IsValidGps(prev.Latitude, prev.Longitude) && IsValidGps(curr.Latitude, curr.Longitude))
                    {
                        if (latLngUtmConverter == null)
                        {
                            latLngUtmConverter = new LatLngUTMConverter("WGS 84");
                        }

                        var utmPrev = latLngUtmConverter.convertLatLngToUtm(prev.Latitude.Value, prev.Longitude.Value);
                        var utmCurr = latLngUtmConverter.convertLatLngToUtm(curr.Latitude.Value, curr.Longitude.Value);

                        deltaE = utmCurr.Easting - utmPrev.Easting;
                        deltaN = utmCurr.Northing - utmPrev.Northing;
                        haveSegment = true;
                    }

                    if (haveSegment)
                    {
                        var segment = Math.Sqrt(deltaE * deltaE + deltaN * deltaN);
                        // A NaN or infinite segment adds nothing to the running distance.
                        if (double.IsFinite(segment) && segment >= 0)
                        {
                            accumulatedDistance += segment;
                        }
                    }
                }
 
                // Both fields receive the same running total, and the first station in the order
                // always gets 0.
                orderedAll[i].ProfileDistance = accumulatedDistance;
                orderedAll[i].TotalSurveyDistance = accumulatedDistance;
            }
        }

        /// <summary>
        /// Updates the position fields (UTMx/UTMy/UTMz, elevation, lat/lon) of in-memory inversion models
        /// linked to the given station. Returns the number of models updated.
        /// </summary>
        public int UpdateInversionModelPositionsForStation(int lineNumber, long averageDataId, double utmX, double utmY, double utmZ, double? elevation, double latitude, double longitude)
        {
            // A model is updated only when both its LineNumber and its AverageDataID match. The
            // changes stay in memory and are written by a later inversion save. HasUnsavedChanges
            // is raised only when at least one model changed.
            if (InversionModels == null || !InversionModels.Any())
            {
                return 0;
            }

            int touched = 0;
            foreach (var model in InversionModels)
            {
                if (model.LineNumber == lineNumber && model.AverageDataID == averageDataId)
                {
                    model.UTMx = utmX;
                    model.UTMy = utmY;
                    model.UTMz = utmZ;
                    model.Elevation = elevation;
                    model.Latitude = latitude;
                    model.Longitude = longitude;
                    model.UpdatedAt = DateTime.UtcNow;
                    touched++;
                }
            }

            if (touched > 0)
            {
            HasUnsavedChanges = true;
            }
            return touched;
        }

        /// <summary>
        /// Sets ProfileLocalDistance for each inversion's models on the line, ordered by
        /// AverageDataID. A model whose AverageDataID matches a station's AveragedDataId takes that
        /// station's ProfileDistance when it is finite and not negative. Other models take a
        /// running UTM sum that starts at 0 and grows only on such models. For example, A gets
        /// station distance 100 and B, 50 m from A with no station, gets 50.
        /// </summary>
        public void RecalculateInversionModelProfileLocalDistanceForLine(int lineNumber)
        {
            if (InversionModels == null || InversionModels.Count == 0)
            {
                return;
            }

            // Prefer profile distance from stations (AverageDataID ↔ AveragedDataId)
            Dictionary<long, double> stationProfileById = null;
            try
            {
                if (StationStackData != null && StationStackData.Count > 0)
                {
                    // When several stations on the line share an AveragedDataId, the first one in
                    // collection order supplies the distance.
                    stationProfileById = StationStackData
                        .Where(s => s.LineNumber == lineNumber)
                        .GroupBy(s => s.AveragedDataId)
                        .ToDictionary(g => g.Key, g => g.First().ProfileDistance);
                }
            }
            catch { stationProfileById = null; }

            // Group models by inversion name (single table approach)
            var grouped = InversionModels
                .Where(m => m.LineNumber == lineNumber)
                .GroupBy(m => m.InversionName)
                .ToList();

            foreach (var inversionGroup in grouped)
            {
                // Ascending AverageDataID sets the order in which the fallback segments are
                // summed.
                var models = inversionGroup.OrderBy(m => m.AverageDataID).ToList();
                if (models.Count == 0) continue;

                // Use each model's own station's ProfileDistance (from stations)
                double accumulatedLocalDistance = 0.0;
                for (int i = 0; i < models.Count; i++)
                {
                    var curr = models[i];
 
                    bool assignedFromStation = false;
                    if (stationProfileById != null && stationProfileById.TryGetValue(curr.AverageDataID, out var profileFromStation) && double.IsFinite(profileFromStation) && profileFromStation >= 0)
                    {
                        curr.ProfileLocalDistance = profileFromStation;
                        assignedFromStation = true;
                    }

                    if (!assignedFromStation)
                    {
                        // Fallback: Calculate cumulative distance as sum of segment lengths using UTM coordinates
                        if (i > 0)
                        {
                            var prev = models[i - 1];
                            var segDE = curr.UTMx - prev.UTMx;
                            var segDN = curr.UTMy - prev.UTMy;
                            var segment = Math.Sqrt(segDE * segDE + segDN * segDN);
                            if (double.IsFinite(segment) && segment >= 0)
                            {
                                accumulatedLocalDistance += segment;
                            }
                        }

                        curr.ProfileLocalDistance = accumulatedLocalDistance;
                    }
                    // UpdatedAt is refreshed on every model of the line, whichever branch set its
                    // distance.
                    curr.UpdatedAt = DateTime.UtcNow;
                }
            }

            // Set whenever the collection is non-empty, even when no model belongs to this line.
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Persist inversion models for the specified line to the database.
        /// Groups models by inversion name and replaces each affected inversion with the current collection.
        /// </summary>
        public async Task<bool> SaveInversionModelsForLineAsync(int lineNumber)
        {
            // Returns false when no project is loaded and true when there are no models at all.
            // The per-name replace is not serialised through _exclusiveDbGate.
            if (!IsDataLoaded || string.IsNullOrEmpty(ProjectName))
                return false;

            if (InversionModels == null || InversionModels.Count == 0)
                return true;

            try
            {
                // Distinct inversion names affected by this line
                var affectedNames = InversionModels
                    .Where(m => m.LineNumber == lineNumber)
                    .Select(m => m.InversionName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .ToList();

                if (affectedNames.Count == 0)
                    return true; // nothing to save for this line

                foreach (var name in affectedNames)
                {
                    // Gather all models for this inversion name from the collection
                    var modelsForName = InversionModels.Where(m => m.InversionName == name).ToList();
                    // Full replace to persist any newly added (or edited) rows of this inversion
                    await _databaseService.ReplaceInversionModelsAsync(name, modelsForName);
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SaveInversionModelsForLineAsync: line {lineNumber} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Check if a line has been marked as modified from the in-memory tracking
        /// </summary>
        private bool IsLineMarkedModified(int lineNumber)
        {
            lock (_modifiedLinesLock)
            {
                return _modifiedLines.Contains(lineNumber);
            }
        }

        /// <summary>
        /// Validate that GPS coordinates are not at the 0,0 error location
        /// </summary>
        private static bool IsValidGps(double? latitude, double? longitude)
        {
            // Rejects null values, NaN and infinity, a pair where both values are within 1e-9 of
            // zero, any value within 1e-6 of ±999 or ±9999, and anything outside ±90 latitude or
            // ±180 longitude. For example, (-999, 10) is rejected, while (0, 45) passes because
            // only both values zero count as the placeholder.
            if (latitude == null || longitude == null) return false;
            var lat = latitude.Value;
            var lon = longitude.Value;

            if (double.IsNaN(lat) || double.IsNaN(lon) || double.IsInfinity(lat) || double.IsInfinity(lon))
                return false;

            // Classic null placeholder
            bool isZero = Math.Abs(lat) < 1e-9 && Math.Abs(lon) < 1e-9;

            // Common invalid sentinels used by sensors / software
            bool isKnownSentinel =
                Math.Abs(lat - 999.0) < 1e-6 || Math.Abs(lat + 999.0) < 1e-6 || Math.Abs(lat - 9999.0) < 1e-6 || Math.Abs(lat + 9999.0) < 1e-6 ||
                Math.Abs(lon - 999.0) < 1e-6 || Math.Abs(lon + 999.0) < 1e-6 || Math.Abs(lon - 9999.0) < 1e-6 || Math.Abs(lon + 9999.0) < 1e-6;

            if (isZero || isKnownSentinel) return false;

            // WGS84 ranges
            if (lat < -90.0 || lat > 90.0) return false;
            if (lon < -180.0 || lon > 180.0) return false;

            return true;
        }

        
        /// <summary>
        /// Removes all station stack data for a specific line number
        /// </summary>
        /// <param name="lineNumber">The line number to remove station data for</param>
        public void RemoveStationStackData(int lineNumber)
        {
            // Memory only; the line is not marked modified. The stored rows are deleted by a later
            // full station save only if the line is marked or no line is marked at all, because
            // the fallback there also covers survey lines with no stations left.
            if (StationStackData == null)
            {
                Console.WriteLine($"REMOVE STATION DATA: StationStackData is null - cannot remove data for line {lineNumber}");
                return;
            }
            
            var stationDataToRemove = StationStackData.Where(s => s.LineNumber == lineNumber).ToList();
            foreach (var stationData in stationDataToRemove)
            {
                StationStackData.Remove(stationData);
            }
            
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Loads stations once per survey line, so SurveyLines must already be filled.
        /// </summary>
        private async Task LoadStationStackDataAsync()
        {
            foreach (var surveyLine in SurveyLines)
            {
                var stationData = await _databaseService.GetStationStackDataAsync(surveyLine.LineNumber);
                foreach (var data in stationData)
                {
                    StationStackData.Add(data);
                }
            }
        }
        
        /// <summary>
        /// Saves station stack data to database using the robust preservation approach.
        /// This preserves existing AveragedDataIDs to avoid breaking downstream references.
        /// </summary>
        private async Task SaveStationStackDataToDatabaseAsync(bool useInsert = false)
        {
            // Gate DB full-replace saves with exclusive lock and UI busy state
            await _exclusiveDbGate.WaitAsync();
            try
            {
                // The busy state is set inside the try after the gate is held. The finally clears
                // it and releases the gate, and because WaitAsync sits before the try, the release
                // happens only when the gate was acquired.
                IsDbBusy = true;
                BusyMessage = useInsert ? "Saving imported stations to database..." : "Updating stations (preserving IDs)...";
                OnPropertyChanged(nameof(IsDbBusy));
                OnPropertyChanged(nameof(BusyMessage));

                // Survey lines alone are enough to continue, so a line whose stations were all
                // removed still reaches the delete path.
                if (StationStackData.Any() || SurveyLines.Any())
                {
                    Console.WriteLine($"SAVE DEBUG: About to save {StationStackData.Count} station stack data records to database using {(useInsert ? "INSERT" : "PRESERVE-IDS UPDATE")}");
                    
                    // Debug: Check for duplicates in memory before saving
                    var duplicateGroups = StationStackData
                        .GroupBy(x => new { x.LineNumber, x.StationId, x.Timestamp })
                        .Where(g => g.Count() > 1)
                        .ToList();
                        
                    if (duplicateGroups.Any())
                    {
                        Console.WriteLine($"SAVE DEBUG WARNING: Found {duplicateGroups.Count} groups of duplicate station records in memory!");
                        foreach (var group in duplicateGroups.Take(3))
                        {
                            var key = group.Key;
                            Console.WriteLine($"  Duplicate: Line={key.LineNumber}, Station={key.StationId}, Time={key.Timestamp} (Count: {group.Count()})");
                        }
                    }
                    
                    // Use INSERT for newly imported data only
                    if (useInsert)
                    {
                        // The whole StationStackData collection is sent, not only the rows
                        // recorded as newly imported.
                        await _databaseService.InsertStationStackDataAsync(StationStackData);
                        Console.WriteLine($"SAVE DEBUG: Completed inserting station stack data");
                    }
                    else
                    {
                        // Passing true empties the modified-line set here, before any line is
                        // written; lines whose save fails are marked as modified again.
                        var modifiedLines = GetModifiedLines(true); // Clear after get
                        
                        if (modifiedLines.Count == 0)
                        {
                            // Backward-compat path: unknown modifications, apply to all lines in memory,
                            // including survey lines whose stations were all removed
                            modifiedLines = new HashSet<int>(StationStackData.Select(s => s.LineNumber).Concat(SurveyLines.Select(l => l.LineNumber)));
                        }
                        
                        var failedLines = new List<int>();
                        // Only a false result is collected here; an exception from a line save
                        // leaves the loop and propagates to the calling save.
                        foreach (var lineNumber in modifiedLines)
                        {
                            if (!await PreserveAndSaveStationsForLineAsync(lineNumber))
                            {
                                failedLines.Add(lineNumber);
                            }
                        }
                        if (failedLines.Count > 0)
                        {
                            MarkLinesAsModified(failedLines);
                            // The exception makes SaveProjectDataAsync and SaveImportedDataAsync
                            // return false, so the RxTx and inversion steps after it do not run.
                            throw new Exception($"Station save failed for lines {string.Join(", ", failedLines)}");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("SAVE DEBUG: No station stack data in memory to save");
                }
            }
            finally
            {
                IsDbBusy = false;
                BusyMessage = string.Empty;
                OnPropertyChanged(nameof(IsDbBusy));
                OnPropertyChanged(nameof(BusyMessage));
                _exclusiveDbGate.Release();
            }
        }

        /// <summary>
        /// Robust save that preserves AveragedDataID for matched stations, inserts new ones
        /// and deletes stations that no longer exist in memory.
        /// </summary>
        private async Task<bool> PreserveAndSaveStationsForLineAsync(int lineNumber, double distanceTolerance = 0.5, TimeSpan? timeTolerance = null)
        {
            // Matches each in-memory station on the line to at most one stored row and passes
            // three lists to one database call: matched rows keeping their AveragedDataId,
            // unmatched stations inserted with id 0, and the ids of stored rows left unmatched,
            // which are deleted. The time tolerance defaults to two seconds.
            timeTolerance ??= TimeSpan.FromSeconds(2);
            // Load existing stations for this line from DB
            var existing = await _databaseService.GetStationStackDataAsync(lineNumber);
            // Both ToDictionary calls throw if two stored rows share an AveragedDataId or a stored
            // StationId is null. The exception goes to the caller.
            var existingById = existing.ToDictionary(e => e.AveragedDataId);
            var existingByName = existing.GroupBy(e => e.StationId)
                                         .ToDictionary(g => g.Key, g => g.OrderBy(x => x.ProfileDistance).ToList());

            // Current in-memory stations for this line
            var memStations = StationStackData.Where(s => s.LineNumber == lineNumber).OrderBy(s => s.ProfileDistance).ToList();

            var upsertsWithIds = new List<StationStackData>();
            var insertsNoId = new List<StationStackData>();
            var matchedExistingIds = new HashSet<long>();

            foreach (var mem in memStations)
            {
                StationStackData match = null;

                // 1) Prefer match by StationId nearest in ProfileDistance
                if (!string.IsNullOrWhiteSpace(mem.StationId) && existingByName.TryGetValue(mem.StationId, out var candidatesByName))
                {
                    // Rows already matched to an earlier in-memory station are skipped, so each
                    // database row gives its AveragedDataId to one station only.
                    match = candidatesByName.Where(x => !matchedExistingIds.Contains(x.AveragedDataId)).OrderBy(x => Math.Abs(x.ProfileDistance - mem.ProfileDistance)).FirstOrDefault();
                    if (match != null && Math.Abs(match.ProfileDistance - mem.ProfileDistance) > distanceTolerance)
                    {
                        // The match is only discarded here; the distance and time steps below can
                        // still match this station, to a row of any name.
                        match = null; // too far away to be considered the same station
                    }
                }

                // 2) If still no match, pick nearest by ProfileDistance within tolerance
                if (match == null && existing.Count > 0)
                {
                    // This step ignores names, so a renamed station at the same place keeps its
                    // old row. For example, an in-memory S2 at 300.0 takes an unmatched stored X
                    // at 300.4.
                    var nearestByDist = existing.Where(x => !matchedExistingIds.Contains(x.AveragedDataId)).OrderBy(x => Math.Abs(x.ProfileDistance - mem.ProfileDistance)).FirstOrDefault();
                    if (nearestByDist != null && Math.Abs(nearestByDist.ProfileDistance - mem.ProfileDistance) <= distanceTolerance)
                    {
                        match = nearestByDist;
                    }
                }

                // 3) As a last resort, match by nearest Timestamp within tolerance
                if (match == null && existing.Count > 0)
                {
                    // Used only when no row is within the distance tolerance. The nearest
                    // unmatched row by time is accepted if it is no more than the time tolerance
                    // away.
                    var nearestByTime = existing.Where(x => !matchedExistingIds.Contains(x.AveragedDataId)).OrderBy(x => Math.Abs((x.Timestamp - mem.Timestamp).Ticks)).FirstOrDefault();
                    if (nearestByTime != null)
                    {
                        var timeDelta = nearestByTime.Timestamp - mem.Timestamp;
                        if (Math.Abs(timeDelta.TotalSeconds) <= timeTolerance!.Value.TotalSeconds)
                        {
                            match = nearestByTime;
                        }
                    }
                }

                if (match != null)
                {
                    // Preserve AveragedDataId (critical for downstream references)
                    mem.AveragedDataId = match.AveragedDataId;
                    // The in-memory object itself takes the stored id, so later code that reads
                    // AveragedDataId from memory sees the preserved value.
                    upsertsWithIds.Add(mem);
                    matchedExistingIds.Add(match.AveragedDataId);
                }
                else
                {
                    // New station (will get a real ID after insert)
                    mem.AveragedDataId = 0;
                    insertsNoId.Add(mem);
                }
            }

            // Any existing in DB that weren't matched to in-memory must be deleted
            var deleteIds = existingById.Keys.Where(id => !matchedExistingIds.Contains(id)).ToList();

            // Preserve IDs of matched stations, insert new ones and delete unmatched ones
            var ok = await _databaseService.ReplaceStationsForLinePreserveIdsAsync(lineNumber, upsertsWithIds, insertsNoId, deleteIds);

            Console.WriteLine($"PRESERVE SAVE: line={lineNumber}, upserts={upsertsWithIds.Count}, inserts={insertsNoId.Count}, deletes={deleteIds.Count}, ok={ok}");
            return ok;
        }
        
        // Method to mark lines as modified when making changes
        public void MarkLineAsModified(int lineNumber)
        {
            // Marking a line does not set HasUnsavedChanges, unlike MarkRawAsModified.
            lock (_modifiedLinesLock)
            {
                _modifiedLines.Add(lineNumber);
                Console.WriteLine($"TRACKING: Line {lineNumber} marked as modified");
            }
        }

        /// <summary>
        /// Mark multiple lines as modified
        /// </summary>
        public void MarkLinesAsModified(IEnumerable<int> lineNumbers)
        {
            // The argument is enumerated twice, once for the loop and once for the log, so a
            // lazily generated sequence runs twice. Duplicate line numbers collapse in the set.
            lock (_modifiedLinesLock)
            {
                foreach (var lineNumber in lineNumbers)
                {
                    _modifiedLines.Add(lineNumber);
                }
                Console.WriteLine($"TRACKING: Lines [{string.Join(", ", lineNumbers)}] marked as modified");
            }
        }

        /// <summary>
        /// Get all currently modified line numbers
        /// </summary>
        public HashSet<int> GetModifiedLines(bool clearAfterGet = false)
        {
            // Returns a copy, so the caller can iterate it while other code marks lines. With
            // clearAfterGet true, the copy and the clear happen under one lock, so a line marked
            // afterwards is kept for the next call.
            lock (_modifiedLinesLock)
            {
                var result = new HashSet<int>(_modifiedLines);
                if (clearAfterGet)
                {
                    _modifiedLines.Clear();
                    Console.WriteLine($"TRACKING: Cleared modified lines tracking after returning {result.Count} lines");
                }
                return result;
            }
        }

        /// <summary>
        /// Clear the tracking of modified lines (call after successful save)
        /// </summary>
        public void ClearModifiedLinesTracking()
        {
            lock (_modifiedLinesLock)
            {
                _modifiedLines.Clear();
                Console.WriteLine($"TRACKING: Manually cleared modified lines tracking");
            }
        }

        // Track modified raw rows by Raw_Data.RawDataID (robust to StationID changes)
        public void MarkRawAsModified(long rawDataId)
        {
            // Ids are stored whether or not the row exists in memory; the fast save looks them up
            // in RawStackData at save time.
            lock (_modifiedRawIdsLock)
            {
                _modifiedRawIds.Add(rawDataId);
            }
            HasUnsavedChanges = true;
        }

        public HashSet<long> GetModifiedRawIds(bool clearAfterGet = false)
        {
            lock (_modifiedRawIdsLock)
            {
                // A copy taken under the lock, cleared in the same lock only when asked.
                var result = new HashSet<long>(_modifiedRawIds);
                if (clearAfterGet)
                {
                    _modifiedRawIds.Clear();
                    Console.WriteLine($"TRACKING: Cleared modified raw IDs tracking after returning {result.Count} ids");
                }
                return result;
            }
        }

        public void ClearModifiedRawTracking()
        {
            lock (_modifiedRawIdsLock)
            {
                _modifiedRawIds.Clear();
                Console.WriteLine($"TRACKING: Manually cleared modified raw IDs tracking");
            }
        }

        /// <summary>
        /// Fast save path: write only modified raw rows and only save station sets for lines with modified stations.
        /// </summary>
        public async Task<bool> SaveModifiedAsync()
        {
            // Reads both tracking sets without clearing them, so a failure leaves them for the
            // next try. They are cleared only after every write has succeeded. This path does not
            // take _exclusiveDbGate, and an exception after some lines were written leaves those
            // writes in place.
            if (!IsDataLoaded || string.IsNullOrEmpty(ProjectName))
                return false;
            try
            {
                var modifiedLines = GetModifiedLines(false);
                var modifiedRawIds = GetModifiedRawIds(false);
                Console.WriteLine($"FAST SAVE: modifiedLines={modifiedLines.Count}, modifiedRawIds={modifiedRawIds.Count}");

                if (modifiedLines.Count == 0 && modifiedRawIds.Count == 0)
                {
                    Console.WriteLine("FAST SAVE: No modifications detected; skipping save");
                    // Nothing is written, and HasUnsavedChanges keeps whatever value it had.
                    return true;
                }

                // 1) Raw channels: prefer RawDataID-based updates
                IEnumerable<RawStackData> rawToUpsert = Enumerable.Empty<RawStackData>();
                if (modifiedRawIds.Count > 0)
                {
                    // Fast path: only upsert rows modified by RawDataID
                    var idSet = new HashSet<long>(modifiedRawIds);
                    rawToUpsert = RawStackData.Where(r => idSet.Contains(r.RawDataId)).ToList();
                }
                else if (modifiedLines.Count > 0)
                {
                    // Fallback: include all raw rows for lines marked modified (eg station reassignment / bulk ops)
                    var lineSet = new HashSet<int>(modifiedLines);
                    // Reached only when no raw ids are marked, so every raw row of each marked
                    // line is rewritten.
                    rawToUpsert = RawStackData.Where(r => lineSet.Contains(r.LineNumber)).ToList();
                }

                if (rawToUpsert.Any())
                {
                    Console.WriteLine($"FAST SAVE: Upserting {rawToUpsert.Count()} raw rows");
                    await _databaseService.UpsertRawStackDataAsync(rawToUpsert);
                }

                // 2) Stations: only save per-line sets for lines flagged modified (station rows changed)
                if (modifiedLines.Count > 0)
                {
                    foreach (var line in modifiedLines)
                    {
                        var memStations = StationStackData.Where(s => s.LineNumber == line).ToList();
                        // Preserve IDs: fetch current DB station rows and compute changed/new
                        var dbStations = await _databaseService.GetStationStackDataAsync(line);
                        // Stored stations are queued per StationId, so a repeated station is
                        // matched once per row. ToDictionary still throws when a StationId is
                        // null, and the exception fails the whole fast save.
                        var dbByName = dbStations.GroupBy(s => s.StationId).ToDictionary(g => g.Key, g => new Queue<StationStackData>(g));
                        var upserts = new List<StationStackData>();
                        var inserts = new List<StationStackData>();
                        foreach (var m in memStations)
                        {
                            // Stations are matched by StationId alone, first come first served.
                            // With in-memory S1, S1, S1 and stored S1 rows 10 and 11, the first
                            // two get 10 and 11 and the third is inserted with id 0.
                            if (dbByName.TryGetValue(m.StationId, out var dq) && dq.Count > 0)
                            {
                                var d = dq.Dequeue();
                                // preserve ID
                                m.AveragedDataId = d.AveragedDataId;
                                upserts.Add(m);
                            }
                            else
                            {
                                m.AveragedDataId = 0;
                                inserts.Add(m);
                            }
                        }

                        // Deletes: any DB stations not present in memory
                        var deleteIds = dbByName.Values
                            .SelectMany(q => q)
                            .Select(db => db.AveragedDataId)
                            .ToList();

                        Console.WriteLine($"FAST SAVE: Replacing stations for line {line} (upserts={upserts.Count}, inserts={inserts.Count}, deletes={deleteIds.Count})");
                        var ok = await _databaseService.ReplaceStationsForLinePreserveIdsAsync(line, upserts, inserts, deleteIds);
                        // Throwing goes to the catch, which returns false. Lines written before
                        // this one stay written, and the tracking sets keep every line.
                        if (!ok) throw new Exception("ReplaceStationsForLinePreserveIdsAsync failed");

                        // Reload IDs and update memory collection items
                        var reloaded = await _databaseService.GetStationStackDataAsync(line);
                        var keptIds = new HashSet<long>(upserts.Select(u => u.AveragedDataId));
                        // New ids are found by reloading the line, dropping ids that were kept,
                        // and grouping the rest by StationId in ascending id order. Inserts take
                        // them in list order, so two S5 inserts and new ids 40 and 41 give 40 to
                        // the first and 41 to the second.
                        var reloadedByName = reloaded.Where(s => !keptIds.Contains(s.AveragedDataId)).OrderBy(s => s.AveragedDataId).GroupBy(s => s.StationId).ToDictionary(g => g.Key, g => new Queue<long>(g.Select(s => s.AveragedDataId)));
                        foreach (var m in inserts)
                        {
                            if (reloadedByName.TryGetValue(m.StationId, out var newIds) && newIds.Count > 0)
                            {
                                m.AveragedDataId = newIds.Dequeue();
                            }
                        }
                    }
                    // Clear tracking after successful save
                    ClearModifiedLinesTracking();
                }

                // Raw tracking is cleared even when only lines were marked, since those lines' raw
                // rows were all written above.
                ClearModifiedRawTracking();
                HasUnsavedChanges = false;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FAST SAVE ERROR: {ex.Message}");
                return false;
            }
        }

        private static string ComputeRxTxSignature(RxTxSpecs specs)
        {
            if (specs == null)
            {
                return string.Empty;
            }

            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(specs, Formatting.None, settings);
        }

        private static string ComputeHeaderSignature(string projectName, string headerJson)
        {
            if (string.IsNullOrEmpty(headerJson)) return string.Empty;
            // Project-aware key: prevents reusing a header's specs from another project
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(projectName + "|" + headerJson);
                var hash = sha.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public void UpsertRxTxSpecs(RxTxSpecsInfo rxTxSpecsInfo)
        {
            if (rxTxSpecsInfo == null || rxTxSpecsInfo.RxTxSpecs == null)
            {
                return;
            }

            var signature = ComputeRxTxSignature(rxTxSpecsInfo.RxTxSpecs);

            // If an entry with identical content exists, preserve its DB id when incoming id is missing
            var existing = RxTxSpecs.FirstOrDefault(r =>
                string.Equals(ComputeRxTxSignature(r.RxTxSpecs), signature, StringComparison.Ordinal));

            if (existing != null)
            {
                // An incoming record with no id inherits the stored one: id 0 against an existing
                // 12 becomes 12. An incoming positive id is kept as is.
                if (rxTxSpecsInfo.RxTxSpecsId <= 0 && existing.RxTxSpecsId > 0)
                {
                    rxTxSpecsInfo.RxTxSpecsId = existing.RxTxSpecsId;
                }
                RxTxSpecs.Remove(existing);
            }

            RxTxSpecs.Add(rxTxSpecsInfo);

            // Track non-duplicate newly imported ones for "save new only"
            if (_isTrackingImports && !_newlyImportedRxTxSpecs.Any(r => string.Equals(ComputeRxTxSignature(r.RxTxSpecs), signature, StringComparison.Ordinal)))
            {
                _newlyImportedRxTxSpecs.Add(rxTxSpecsInfo);
            }
            HasUnsavedChanges = true;
        }

        public RxTxSpecsInfo? GetRxTxSpecs(int? lineNumber = null)
        {
            if (lineNumber.HasValue)
            {
                return RxTxSpecs.FirstOrDefault(r => r.LineNumber == lineNumber);
            }

            return RxTxSpecs
                .OrderByDescending(r => r.UpdatedAt)
                .FirstOrDefault();
        }

        public RxTxSpecsInfo? GetRxTxSpecsById(long? rxTxSpecsId)
        {
            // Ids of zero or below mean not yet stored, so they never match.
            if (rxTxSpecsId is null || rxTxSpecsId.Value <= 0)
                return null;

            return RxTxSpecs.FirstOrDefault(r => r.RxTxSpecsId == rxTxSpecsId.Value);
        } 

        public void RemoveRxTxSpecs(int lineNumber)
        {
            // Memory only. HasUnsavedChanges is set even when no spec had this line.
            var toRemove = RxTxSpecs.Where(r => r.LineNumber == lineNumber).ToList();
            foreach (var r in toRemove)
            {
                RxTxSpecs.Remove(r);
            }
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Ensures an RxTxSpecs record exists in memory and persists it if necessary.
        /// Deduplicates by specs signature and preserves DB RxTxSpecsID when available.
        /// If an existing record with the same signature is found, it updates optional fields
        /// like LineNumber and STB file info without replacing identity.
        /// </summary>
        public async Task<RxTxSpecsInfo> EnsureRxTxSpecsAsync(RxTxSpecs specs, int? lineNumber = null, string? stbFilePath = null, string? headerSignature = null, string? headerJson = null)
        {
            // Looks for an existing record first by header signature, then by content signature,
            // and creates one only when both fail. A match keeps its identity and its own specs,
            // and the incoming specs are not copied onto it. Database exceptions are not caught
            // here and reach the caller.
            if (specs == null)
            {
                throw new ArgumentNullException(nameof(specs));
            }

            var signature = ComputeRxTxSignature(specs);

            // If caller didn't pass a header signature, try to derive it from headerJson (project-aware)
            if (string.IsNullOrEmpty(headerSignature) && !string.IsNullOrEmpty(headerJson))
            {
                // The derived signature includes the current ProjectName, so it has to be set
                // before this call for the signature to match records saved under that project.
                headerSignature = ComputeHeaderSignature(ProjectName, headerJson);
            }
            
            // 1) Prefer deduplication by header signature when available
            if (!string.IsNullOrEmpty(headerSignature))
            {
                var existingByHeader = RxTxSpecs.FirstOrDefault(r =>
                    string.Equals(r.HeaderSignature, headerSignature, StringComparison.Ordinal));
                  
                if (existingByHeader != null)
                {
                    // Line number and STB path are filled only when the found record has none, so
                    // an earlier value is never overwritten.
                    if (lineNumber.HasValue)
                    {
                        if (existingByHeader.LineNumber == null)
                        {
                            existingByHeader.LineNumber = lineNumber;
                        }
                    }
                    if (!string.IsNullOrEmpty(stbFilePath) && string.IsNullOrEmpty(existingByHeader.StbFilePath))
                    {
                        existingByHeader.StbFilePath = stbFilePath;
                        existingByHeader.StbFileName = Path.GetFileName(stbFilePath);
                    }
                    // Persisted only when the record has no id and a project name is set. A
                    // non-positive result from the save leaves the id unchanged, so the next call
                    // tries again.
                    if (existingByHeader.RxTxSpecsId <= 0 && !string.IsNullOrEmpty(ProjectName))
                    { 
                        var dbId = await _databaseService.SaveRxTxSpecsAsync(ProjectName, existingByHeader.RxTxSpecs, existingByHeader.LineNumber, existingByHeader.StbFilePath, headerSignature);
                        if (dbId > 0) { existingByHeader.RxTxSpecsId = dbId; }
                    }
                    return existingByHeader;
                }
            }

            // 2) Fall back to signature if headerSignature is missing or no match found
            var existing = RxTxSpecs.FirstOrDefault(r =>
                string.Equals(ComputeRxTxSignature(r.RxTxSpecs), signature, StringComparison.Ordinal));

            if (existing != null)
            {
                // Update optional metadata if previously unset
                if (lineNumber.HasValue)
                {
                    if (existing.LineNumber == null)
                    {
                        existing.LineNumber = lineNumber;
                    }
                }
                if (!string.IsNullOrEmpty(stbFilePath) && string.IsNullOrEmpty(existing.StbFilePath))
                {
                    existing.StbFilePath = stbFilePath;
                    existing.StbFileName = Path.GetFileName(stbFilePath);
                }

                // If it's not yet persisted, persist now and store DB id
                if (existing.RxTxSpecsId <= 0 && !string.IsNullOrEmpty(ProjectName))
                {
                    var dbId = await _databaseService.SaveRxTxSpecsAsync(ProjectName, existing.RxTxSpecs, existing.LineNumber, existing.StbFilePath, headerSignature);
                    if (dbId > 0)
                    {
                        existing.RxTxSpecsId = dbId;
                    }
                }
                return existing;
            }

            // Create new in-memory record
            var info = new RxTxSpecsInfo
            {
                ProjectName = ProjectName,
                LineNumber = lineNumber,
                StbFilePath = stbFilePath,
                StbFileName = string.IsNullOrEmpty(stbFilePath) ? null : Path.GetFileName(stbFilePath),
                RxTxSpecs = specs,
                HeaderSignature = headerSignature,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
 
            // Persist to DB and store id
            if (!string.IsNullOrEmpty(ProjectName))
            {
                // Without a project name, or when the save returns no positive id, the record
                // enters memory with no id, and SaveRxTxSpecsToDatabaseAsync picks it up later.
                var dbId = await _databaseService.SaveRxTxSpecsAsync(ProjectName, specs, lineNumber, stbFilePath, headerSignature);
                if (dbId > 0)
                {
                    info.RxTxSpecsId = dbId;
                }
            }

            // Goes through UpsertRxTxSpecs so the new record is also recorded as newly imported
            // while tracking is on.
            UpsertRxTxSpecs(info);
            return info;
        }

        private async Task LoadRxTxSpecsAsync()
        {
            // Records are added as stored, with no de-duplication by signature.
            var loadedSpecs = await _databaseService.GetAllRxTxSpecsAsync(ProjectName);
            foreach (var info in loadedSpecs)
            {
                RxTxSpecs.Add(info);
            }

            // Pin UTM zone globally from the first loaded spec that contains a UTM zone
            LatLngUTMConverter.ClearPinnedZone();
            // The pinned zone is a static setting on LatLngUTMConverter, taken from the first
            // loaded spec with a zone above 0. When no spec has one, the zone stays cleared after
            // the call above.
            var pinSource = loadedSpecs.FirstOrDefault(s => s.RxTxSpecs != null && s.RxTxSpecs.UTMZone > 0);
            if (pinSource != null)
                LatLngUTMConverter.PinZone(pinSource.RxTxSpecs!.UTMZone, pinSource.RxTxSpecs!.UTMZoneLetter);
        }

        /// <summary>
        /// Writes only specs without an id, and reuses ids through content signatures. If a stored
        /// row and an unsaved spec have the same content, the spec takes the stored id without a
        /// write. Two unsaved specs with the same content cause one write, and the second takes the
        /// first one's id.
        /// </summary>
        private async Task SaveRxTxSpecsToDatabaseAsync()
        {
            if (RxTxSpecs == null || !RxTxSpecs.Any())
            {
                return;
            }

            // Load existing RxTx specs once to avoid a database round trip per in-memory record
            var existingSpecs = await _databaseService.GetAllRxTxSpecsAsync(ProjectName);

            var existingBySignature = new Dictionary<string, RxTxSpecsInfo>(StringComparer.Ordinal);
            foreach (var e in existingSpecs)
            {
                var sig = ComputeRxTxSignature(e.RxTxSpecs);
                if (!existingBySignature.ContainsKey(sig))
                {
                    existingBySignature[sig] = e; // first match has id
                }
            }

            foreach (var spec in RxTxSpecs)
            {
                var sig = ComputeRxTxSignature(spec.RxTxSpecs);

                // Already has a DB id -> make sure it's indexed for dedupe then skip
                if (spec.RxTxSpecsId > 0)
                {
                    if (!existingBySignature.ContainsKey(sig))
                    {
                        // Specs that already have ids are indexed too, so a later unsaved spec
                        // with the same content reuses that id instead of writing a copy.
                        existingBySignature[sig] = spec; // remember for future dedupe within this call
                    }
                    continue;
                }

                // If an equivalent record already exists in DB, reuse that id
                if (existingBySignature.TryGetValue(sig, out var dupe))
                {
                    spec.RxTxSpecsId = dupe.RxTxSpecsId;
                    continue;
                }

                // Not present -> persist once and remember the id
                var dbId = await _databaseService.SaveRxTxSpecsAsync(ProjectName, spec.RxTxSpecs, spec.LineNumber, spec.StbFilePath, spec.HeaderSignature);
                // A non-positive result leaves the spec unsaved and unindexed, so a later spec
                // with the same content tries its own write.
                if (dbId > 0)
                {
                    spec.RxTxSpecsId = dbId;
                    existingBySignature[sig] = spec;
                }
            }
        }
        
        public void AddInversionModel(InversionModel inversionModel)
        {
            // A null model is ignored. The model is recorded for the append-only save only while
            // tracking is on.
            if (inversionModel == null)
            {
                return;
            }

            InversionModels.Add(inversionModel);
            
            if (_isTrackingImports)
            {
                _newlyImportedInversionModels.Add(inversionModel);
            }
            
            HasUnsavedChanges = true;
        }

        public void AddInversionModelRange(IEnumerable<InversionModel> inversionModels)
        {
            // Unlike AddInversionModel there is no null check, and HasUnsavedChanges is set even
            // for an empty input.
            foreach (var model in inversionModels)
            {
                InversionModels.Add(model);
                if (_isTrackingImports)
                {
                    _newlyImportedInversionModels.Add(model);
                }
            }
            HasUnsavedChanges = true;
        }
 
        public IEnumerable<InversionModel> GetInversionModels(int lineNumber)
        {
            // Deferred, so the result follows the collection at the time it is enumerated.
            return InversionModels.Where(m => m.LineNumber == lineNumber);
        }

        public IEnumerable<InversionModel> GetInversionModelsByName(string inversionName)
        {
            return InversionModels.Where(m => m.InversionName == inversionName);
        }

       

        /// <summary>
        /// Removes all inversion models with the specified InversionName from memory
        /// </summary>
        public void RemoveInversionModelsByName(string inversionName)
        {
            // Memory only, and _newlyImportedInversionModels is left as is, unlike
            // DeleteInversionModelsByNameAsync, so an append-only save can still insert these
            // models.
            var modelsToRemove = InversionModels.Where(m => m.InversionName == inversionName).ToList();
            foreach (var model in modelsToRemove)
            {
                InversionModels.Remove(model);
            }
            if (modelsToRemove.Any())
            {
                HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Deletes all inversion models with the specified InversionName from both memory and database
        /// </summary>
        public async Task<bool> DeleteInversionModelsByNameAsync(string inversionName)
        {
            // The database is written first. If that call throws, memory is left untouched and
            // false is returned. Success returns true even when nothing matched, and the in-memory
            // and tracked copies are removed as well.
            if (string.IsNullOrEmpty(inversionName))
            {
                Console.WriteLine("Cannot delete inversion models: InversionName is null or empty");
                return false;
            }

            try
            {
                // Database first, then memory
                var deletedFromDb = await _databaseService.DeleteInversionModelsByNameAsync(inversionName);
                
                var modelsToRemove = InversionModels.Where(m => m.InversionName == inversionName).ToList();
                
                foreach (var model in modelsToRemove)
                {
                    InversionModels.Remove(model);
                }
                
                var deletedFromMemory = modelsToRemove.Count;
                
                var newlyImportedToRemove = _newlyImportedInversionModels.Where(m => m.InversionName == inversionName).ToList();
                
                foreach (var model in newlyImportedToRemove)
                {
                    _newlyImportedInversionModels.Remove(model);
                }
                
                Console.WriteLine($"DELETE COMPLETE: Removed inversion '{inversionName}' - {deletedFromDb} from database, {deletedFromMemory} from memory, {newlyImportedToRemove.Count} from newly imported");
                
                // Raised although the database already matches, because the models have been
                // removed from memory.
                if (modelsToRemove.Any())
                {
                    HasUnsavedChanges = true;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting inversion models by name '{inversionName}': {ex.Message}");
                return false;
            }
        }
        
        public async Task<bool> DeleteAllInversionModelsAsync()
        {
            try
            {
                // If the database call throws, memory and the tracking list keep their models and
                // false is returned.
                var deletedFromDb = await _databaseService.DeleteAllInversionModelsAsync();
                
                var finalCount = InversionModels.Count;
                InversionModels.Clear();
                
                var newlyImportedCount = _newlyImportedInversionModels.Count;
                _newlyImportedInversionModels.Clear();
                
                Console.WriteLine($"DELETE ALL COMPLETE: Cleared {deletedFromDb} from database, {finalCount} from memory, {newlyImportedCount} from newly imported");
                
                if (finalCount > 0 || newlyImportedCount > 0)
                {
                    HasUnsavedChanges = true;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting all inversion models: {ex.Message}");
                return false;
            }
        }

        public void RemoveInversionModels(int lineNumber)
        {
            var modelsToRemove = InversionModels.Where(m => m.LineNumber == lineNumber).ToList();
            foreach (var model in modelsToRemove)
            {
                InversionModels.Remove(model);
            }
            if (modelsToRemove.Any())
            {
                HasUnsavedChanges = true;
            }
        }

        /// <summary>
        /// Loads every stored model regardless of which survey lines are present. The explicit
        /// Clear also empties anything added before this step.
        /// </summary>
        private async Task LoadInversionModelsAsync()
        {
            var models = await _databaseService.GetAllInversionModelsAsync();
            InversionModels.Clear();
            foreach (var model in models)
            {
                InversionModels.Add(model);
            }
            Console.WriteLine($"Loaded {models.Count} inversion models from database");
        }

        /// <summary>
        /// Waits on _exclusiveDbGate, so it blocks while another gated save is running.
        /// </summary>
        public async Task<bool> SaveInversionModelsToDatabaseAsync()
        {
            //  Make all dedicated inversion saves go through the safe append-only exclusive + reload path
            return await SaveInversionModelsAppendOnlyExclusiveAndReloadAsync();
        }

        /// <summary>
        /// Safe variant: exclusive DB gate + busy UI + explicit DB schema init + reload after save.
        /// </summary>
        public async Task<bool> SaveInversionModelsAppendOnlyExclusiveAndReloadAsync()
        {
            // The gate is a static SemaphoreSlim(1,1) shared by every instance, so code running
            // inside must not call another gated method such as SaveModifiedStationsAsync, or it
            // would wait forever.
            await _exclusiveDbGate.WaitAsync();
            try
            {
                IsDbBusy = true;
                BusyMessage = "Inversion finished saving models, Please wait...";
                OnPropertyChanged(nameof(IsDbBusy));
                OnPropertyChanged(nameof(BusyMessage));

                // Let UI paint busy state
                await Task.Delay(50);

                // Ensure DB schema for inversion models exists (same as import)
                try
                {
                    // A schema failure is logged and the save still goes ahead.
                    await _databaseService.InitializeTemDatabaseAsync();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error ensuring database schema before saving inversion models: {ex.Message}");
                }

                var ok = await SaveInversionModelsToDatabaseInternalAsync();
                // On failure there is no reload, so memory keeps its models and the tracked
                // imports.
                if (!ok) return false;

                // The reload replaces every in-memory model with the stored rows, including models
                // the append step skipped because their line already existed for that inversion.
                await ReloadInversionModelsAsync();
                return true;
            }
            finally
            {
                IsDbBusy = false;
                BusyMessage = string.Empty;
                OnPropertyChanged(nameof(IsDbBusy));
                OnPropertyChanged(nameof(BusyMessage));
                _exclusiveDbGate.Release();
            }
        }

        // Append-only save without gating or busy UI state
        private async Task<bool> SaveInversionModelsToDatabaseInternalAsync()
        {
            // An empty collection counts as success with nothing written.
            if (!InversionModels.Any())
            {
                Console.WriteLine("APPEND-ONLY: No inversion models in memory to save");
                return true;
            }

            try
            {
                // Prefer only the newly imported models (if any) so this "save" acts as true append-only
                var modelsSource = (_newlyImportedInversionModels != null && _newlyImportedInversionModels.Count > 0)
                    ? _newlyImportedInversionModels.ToList()
                    : InversionModels.ToList();

                // Group by inversion name to avoid mixing different inversion suites
                var groups = modelsSource.GroupBy(m => m.InversionName).ToList();
                Console.WriteLine($"APPEND-ONLY: Preparing to save {groups.Count} inversion groups with {modelsSource.Count} candidate models");

                int groupsInserted = 0;
                int totalModelsInserted = 0;
                bool anyInsertFailed = false;

                foreach (var group in groups)
                {
                    var originalName = group.Key;
                    var models = group.ToList();

                    // Filter out models with invalid AverageDataID (must be > 0)
                    var totalCount = models.Count;
                    models = models.Where(m => m.AverageDataID > 0).ToList();
                    var filteredCount = totalCount - models.Count;
                    if (filteredCount > 0)
                    {
                        Console.WriteLine($"APPEND-ONLY: Filtered out {filteredCount} models with invalid AverageDataID (<= 0) for inversion '{originalName}'");
                    }

                    // De-duplicate by (LineNumber, AverageDataID) to satisfy unique index
                    var deduped = new Dictionary<(int, long), InversionModel>();
                    // A later model with the same line and AverageDataID replaces an earlier one.
                    // Two models for (3, 101) leave only the second.
                    foreach (var m in models)
                    {
                        deduped[(m.LineNumber, m.AverageDataID)] = m;
                    }
                    if (deduped.Count != models.Count)
                    {
                        Console.WriteLine($"APPEND-ONLY: De-duplicated {models.Count - deduped.Count} entries for inversion '{originalName}' (Line+AvgId)");
                    }
                    models = deduped.Values.ToList();

                    // Extra safety: remove any remaining invalid models with AverageDataID <= 0
                    var removedCount = models.RemoveAll(m => m.AverageDataID <= 0);
                    if (removedCount > 0)
                    {
                        Console.WriteLine($"APPEND-ONLY: Skipped {removedCount} invalid models with AverageDataID <= 0 for inversion '{originalName}'");
                    }

                    // Determine which lines already exist for this inversion name (to avoid unique index conflicts)
                    var existingLinesForName = await _databaseService.GetLineNumbersForInversionNameAsync(originalName);
                    Console.WriteLine($"APPEND-ONLY: Found {existingLinesForName.Count} existing line(s) for inversion '{originalName}'");

                    var toInsert = models.Where(m => !existingLinesForName.Contains(m.LineNumber)).ToList();
                    if (toInsert.Count != models.Count)
                    {
                        var skipped = models.Count - toInsert.Count;
                        Console.WriteLine($"APPEND-ONLY: Skipping {skipped} model(s) because their LineNumber already exists for inversion '{originalName}'");
                    }

                    if (toInsert.Count == 0)
                    {
                        Console.WriteLine($"APPEND-ONLY: Nothing new to insert for inversion '{originalName}' – skipping");
                        continue;
                    }

                    foreach (var m in toInsert) m.InversionName = originalName;

                    // A failed insert for one group is logged and skipped; the method then
                    // returns false and keeps the newly imported list, so those models are
                    // retried as new imports.
                    if (!await _databaseService.InsertInversionModelAsync(toInsert))
                    {
                        Console.WriteLine($"APPEND-ONLY: Failed to insert {toInsert.Count} models for inversion '{originalName}'");
                        anyInsertFailed = true;
                        continue;
                    }

                    groupsInserted++;
                    totalModelsInserted += toInsert.Count;
                    Console.WriteLine($"APPEND-ONLY: Inserted {toInsert.Count} new models for inversion '{originalName}'");
                }

                // The tracking list is kept when any group failed, including groups that did
                // succeed, so those are offered again and then skipped by the per-line check.
                if (anyInsertFailed)
                {
                    return false;
                }

                // Reset append-only tracking after successful save
                if (_newlyImportedInversionModels != null && _newlyImportedInversionModels.Count > 0)
                {
                    // Cleared only after every group either succeeded or had nothing new.
                    _newlyImportedInversionModels.Clear();
                }

                Console.WriteLine($"APPEND-ONLY: Save complete – groupsInserted={groupsInserted}, totalModelsInserted={totalModelsInserted}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving inversion models: {ex.Message}");
                return false;
            }
        }

        private async Task ReloadInversionModelsAsync()
        {
            // Clears before adding, so an exception in the load call leaves the existing models in
            // place.
            var models = await _databaseService.GetAllInversionModelsAsync();
            InversionModels.Clear();
            foreach (var m in models)
                InversionModels.Add(m);

            Console.WriteLine($"RELOAD: Inversion models refreshed from database ({models.Count} models)");
        }

        /// <summary>
        /// Saves only modified lines using exclusive gate and busy state to reduce DB load.
        /// </summary>
        public async Task<bool> SaveModifiedStationsAsync()
        {
            // The set is taken and cleared before the gate is acquired, so lines marked while this
            // waits go to the next save. With no lines, it returns true without taking the gate.
            // HasUnsavedChanges is not changed here.
            var lines = GetModifiedLines(true);
            if (lines.Count == 0) return true;

            await _exclusiveDbGate.WaitAsync();
            try
            {
                IsDbBusy = true;
                BusyMessage = "Saving station elevation updates...";
                OnPropertyChanged(nameof(IsDbBusy));
                OnPropertyChanged(nameof(BusyMessage));

                var failedLines = new List<int>();
                foreach (var line in lines)
                {
                    // Each line is isolated: both a false result and an exception put that line
                    // back into the modified set, and the loop continues.
                    try
                    {
                        if (!await PreserveAndSaveStationsForLineAsync(line))
                        {
                            failedLines.Add(line);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"SaveModifiedStations: line {line} failed: {ex.Message}");
                        failedLines.Add(line);
                    }
                }

                if (failedLines.Count > 0)
                {
                    MarkLinesAsModified(failedLines);
                    return false;
                }

                return true;
            }
            finally
            {
                IsDbBusy = false;
                BusyMessage = string.Empty;
                OnPropertyChanged(nameof(IsDbBusy));
                OnPropertyChanged(nameof(BusyMessage));
                _exclusiveDbGate.Release();
            }
        }

        // Save all inversion model groups with exclusive gate and busy state
        public async Task<bool> SaveAllInversionModelChangesAsync()
        {
            // Rewrites every inversion in memory by full replace, one name at a time. A failed
            // name is logged and the rest still run. Neither the tracking list nor
            // HasUnsavedChanges is changed.
            if (!InversionModels.Any())
            {
                return true;
            }

            await _exclusiveDbGate.WaitAsync();
            try
            {
                IsDbBusy = true;
                BusyMessage = "Saving inversion model elevation updates...";
                OnPropertyChanged(nameof(IsDbBusy));
                OnPropertyChanged(nameof(BusyMessage));

                var groups = InversionModels.GroupBy(m => m.InversionName).ToList();
                bool anyFailed = false;
                foreach (var grp in groups)
                {
                    try
                    {
                        await _databaseService.ReplaceInversionModelsAsync(grp.Key, grp);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"SaveAllInversionModelChanges: inversion '{grp.Key}' failed: {ex.Message}");
                        anyFailed = true;
                    }
                }

                return !anyFailed;
            }
            finally
            {
                IsDbBusy = false;
                BusyMessage = string.Empty;
                OnPropertyChanged(nameof(IsDbBusy));
                OnPropertyChanged(nameof(BusyMessage));
                _exclusiveDbGate.Release();
            }
        }
        
        public ProjectSummaryStats GetProjectSummary()
        {
            return new ProjectSummaryStats
            {
                ProjectName = ProjectName,
                TotalSurveyLines = SurveyLines.Count,
                TotalRawMeasurements = RawStackData.Count,
                TotalStationMeasurements = StationStackData.Count,
                TotalRxTxSpecs = RxTxSpecs.Count,
                TotalInversionModels = InversionModels.Count,
                UniqueStations = RawStackData.Select(r => r.StationId).Distinct().Count(),
                LMChannelCount = RawStackData.Count(r => r.Channel == "LM"),
                HMChannelCount = RawStackData.Count(r => r.Channel == "HM"),
                DateRange = RawStackData.Any() ? new DateRange
                {
                    StartDate = RawStackData.Min(r => r.Timestamp),
                    EndDate = RawStackData.Max(r => r.Timestamp)
                } : null,
                IsDataLoaded = IsDataLoaded,
                HasUnsavedChanges = HasUnsavedChanges
            };
        }
        
        public LineSummaryStats GetLineSummary(int lineNumber)
        {
            var surveyLine = GetSurveyLine(lineNumber);
            var rawData = RawStackData.Where(r => r.LineNumber == lineNumber).ToList();
            var stationData = StationStackData.Where(s => s.LineNumber == lineNumber).ToList();
            var inversionModels = InversionModels.Where(m => m.LineNumber == lineNumber).ToList();

            return new LineSummaryStats
            {
                LineNumber = lineNumber,
                SurveyLine = surveyLine,
                RawMeasurementCount = rawData.Count,
                StationMeasurementCount = stationData.Count,
                InversionModelCount = inversionModels.Count,
                UniqueStations = rawData.Select(r => r.StationId).Distinct().Count(),
                LMChannelCount = rawData.Count(r => r.Channel == "LM"),
                HMChannelCount = rawData.Count(r => r.Channel == "HM"),
                DateRange = rawData.Any() ? new DateRange
                {
                    StartDate = rawData.Min(r => r.Timestamp),
                    EndDate = rawData.Max(r => r.Timestamp)
                } : null
            };
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed. The gated
        /// saves pass names explicitly because they write IsDbBusy and BusyMessage from outside
        /// those properties.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Lets callers that edit rows in place raise the flag; property changes on the rows do not
        /// reach the collection handlers.
        /// </summary>
        public void FlagUnsavedChanges()
        {
            HasUnsavedChanges = true;
        }
        
        /// <summary>
        /// These are deferred queries re-evaluated on each enumeration, so they always reflect the
        /// current collections.
        /// </summary>
        public IEnumerable<int> LineNumbers => SurveyLines.Select(s => s.LineNumber).Distinct().OrderBy(x => x);
        public IEnumerable<string> StationIds => RawStackData.Select(r => r.StationId).Distinct().OrderBy(x => x);
        public IEnumerable<string> Channels => RawStackData.Select(r => r.Channel).Distinct().OrderBy(x => x);
        
        /// <summary>
        /// Plain counts of the collections, including duplicate rows.
        /// </summary>
        public int TotalRawMeasurements => RawStackData.Count;
        public int TotalAveragedMeasurements => StationStackData.Count;
        public int TotalInversionModels => InversionModels.Count;
    }
}
