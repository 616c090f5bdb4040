/*
 * Describes the current database schema. The Database attribute sets the version to 2.0, and
 * public fields list one table object each. The static methods return the steps that migrate older
 * databases and read the version back from the attribute through reflection. Fields marked
 * required must be set in any object initializer of this class. The other fields may be left null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Migration;
using TEMImage.Shared.Database.Migration.Migrations;
using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database;

/// <summary>
/// GetVersion reads these attribute arguments, so this version and the list in GetMigrations should
/// change together.
/// </summary>
[Database(2, 0)]
public class DatabaseStructure : IDatabaseStructure
{
    // Required tables first (in dependency order)
    public required ProjectsTable Projects;
    public required ProjectMapCustomizationTable ProjectMapCustomizations;

    public required STBFileTable StbFiles;
    public required LineTable Line;
    /// <summary>
    /// These fields have no required modifier, so code that reads them must allow for a null table.
    /// </summary>
    public LineConfigTable LineConfigs;
    public ConfigLineTable ConfigLines;
    public LineStationTable LineStations;
    public RawDataLineMembershipTable RawDataLineMemberships;
    public required RawDataTable RawData;

    public required ProtocolTable Protocols;

    public required StationModelTable StationModels;
    public required StationStackTable StationStacks;

    // Project metadata tables
    public required ProjectPlotBoundsTable ProjectPlotBounds;
    public ProjectPlotBoundsOverridesTable ProjectPlotBoundsOverrides;
    public InversionRunTable InversionRuns;

    // Required config/log tables
    public required LogTable Logs;
    public required ModelNodeMapCustomizationTable ModelNodeMapCustomizations;

    // Optional config tables
    public ProfileListTable ProfileLists;
    public ResistivityGridSetTable ResistivityGridSets;
    public BasemapOrderTable BasemapOrders;

    /// <summary>
    /// Builds a new list on each call. It holds a single step, from 1.x to 2.0.
    /// </summary>
    public static ICollection<IMigration> GetMigrations()
    {
        return new List<IMigration> {
            new From1_xTo2_0()
        };
    }

    public static TEMImage.Shared.Database.Types.DatabaseVersion GetVersion()
    {
        // Reads the attribute from this class, not from the runtime type of an instance.
        DatabaseAttribute? dbAttribute = typeof(DatabaseStructure)
            .GetCustomAttribute<DatabaseAttribute>();

        // Without the attribute there is no version to report, so the method throws rather than
        // return a default.
        if (dbAttribute == null)
            throw new Exception("Types does not specify Database version");

        return dbAttribute.Version;
    }
}
