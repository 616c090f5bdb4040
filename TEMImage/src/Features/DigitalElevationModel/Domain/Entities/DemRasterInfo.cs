namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
///     Immutable snapshot of the interrogatable facts about a DEM raster: dimensions, pixel geometry, band
///     data type, the declared no-data and void values, the stored-raster and sampled-height unit systems,
///     and the file's own CRS. Produced once by an <c>IDemRasterInfoService</c> implementation at import
///     and cached.
/// </summary>
/// <remarks>
///     <para>
///         Geometry fields are mandatory, supplied by the reader from a file that declares them. No
///         dataset-specific default -- no 1 m cell, no FABDEM/GDAL void value -- ever enters model data. A
///         declared no-data or void value is kept as a value, never converted to NaN: NaN is reserved for
///         the sample boundary (dem_sampler.md).
///     </para>
/// </remarks>
public sealed record DemRasterInfo {
    // --- Identification ------------------------------------------------------------------

    /// <summary>
    ///     The path the raster is opened from. For a netCDF subdataset this is the <c>NETCDF:"file":var</c>
    ///     name rather than the plain file path, because that is how GDAL reads the variable back.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>File name final segment of <see cref="FilePath" />, without its directory.</summary>
    public string FileName => Path.GetFileName( FilePath.TrimEnd( '\\', '/' ) );

    /// <summary>GDAL driver short name, e.g. <c>GTiff</c> or <c>netCDF</c>.</summary>
    public required string Format { get; init; }

    /// <summary>GDAL driver long name, e.g. <c>GeoTIFF</c>.</summary>
    public required string FormatName { get; init; }

    /// <summary>
    ///     The netCDF subdataset variable that was read, where the file was a container and the variable
    ///     could be resolved.
    /// </summary>
    public string Subdataset { get; init; }

    // --- Raster geometry -----------------------------------------------------------------

    public required int Width { get; init; }
    /// <summary>
    /// Width and Height are pixel counts of the raster grid, and are independent of the CRS and of
    /// its units. Positions are mapped into this grid through the geotransform, so a pixel
    /// coordinate outside 0..Width-1 or 0..Height-1 has no cell to read.
    /// </summary>
    public required int Height { get; init; }
    /// <summary>
    /// BandCount is the number of bands in the whole file. Only band 1 is described here:
    /// DataTypeName, NoDataValue, Scale and Offset all refer to that one band. A multi-band file
    /// does not add more height data to this record.
    /// </summary>
    public required int BandCount { get; init; }

    /// <summary>Band-1 data type name, e.g. <c>Float32</c> or <c>Int16</c>.</summary>
    public required string DataTypeName { get; init; }
    /// <summary>
    /// PixelSizeX is given in the horizontal CRS's own units, not in metres. It is in degrees when
    /// IsGeographic is true. Otherwise, multiply it by LinearUnitsToMetres to get metres; for
    /// example, 3.28 feet times 0.3048 is about 1 m. Import and QA checks that need a metre figure
    /// use GroundResolutionMetres, because a degree size has no single metre equivalent.
    /// </summary>
    public required double PixelSizeX { get; init; }
    /// <summary>
    /// PixelSizeY uses the same units as PixelSizeX and may differ from it, since cells need not be
    /// square. When IsRotated is true, neither value describes an axis-aligned cell. Extent is then
    /// only the corner envelope, so multiplying pixel size by width or height need not reproduce
    /// it.
    /// </summary>
    public required double PixelSizeY { get; init; }

    /// <summary>
    ///     <c>True</c> if the geotransform carries rotation or shear, so the raster has no axis-aligned
    ///     pixel rectangles -- <see cref="Extent" /> is then the axis-aligned corner envelope.
    /// </summary>
    public required bool IsRotated { get; init; }

    /// <summary>The raster's footprint extent in its own declared CRS.</summary>
    public required CoordinateExtent Extent { get; init; }

    // --- Data validity -------------------------------------------------------------------

    /// <summary>
    ///     The band's declared no-data / void value, or <c>null</c> when none is declared. Kept as the raw
    ///     value: it is treated as missing data and never reaches the model as an elevation.
    /// </summary>
    public double? NoDataValue { get; init; }

    /// <summary>
    ///     The universal undeclared-void convention applied when <see cref="NoDataValue" /> is absent and
    ///     the file uses none of its own (<c>DemNetCdfSettings.UndeclaredVoidConvention</c>), or
    ///     <c>null</c>. Tracked separately from <see cref="NoDataValue" />, never treated as a real band
    ///     declaration.
    /// </summary>
    public double? UndeclaredVoidValue { get; init; }

    // --- Height unit and vertical --------------------------------------------------------

    /// <summary>Scale applied to the stored raster value, defaulting to 1 where none is declared.</summary>
    public double Scale { get; init; } = 1.0;

    /// <summary>Offset applied to the stored raster value, defaulting to 0 where none is declared.</summary>
    public double Offset { get; init; }

    /// <summary>The recognised vertical-unit family.</summary>
    public DemHeightUnit HeightUnit { get; init; }

    /// <summary>Multiplier from the raster's height unit to the model's height unit (metre).</summary>
    public double HeightToMetres { get; init; } = 1.0;

    /// <summary>Human-readable height unit name, e.g. <c>metre</c> or <c>US survey foot</c>.</summary>
    public string HeightUnitName { get; init; }

    /// <summary>Vertical CRS / datum name, where the file declared one.</summary>
    public string VerticalCrsName { get; init; }

    /// <summary>Lowest valid elevation in the raster, scaled, in the model's height unit; <c>null</c> if unknown.</summary>
    public double? MinHeight { get; init; }

    /// <summary>Highest valid elevation in the raster, scaled, in the model's height unit; <c>null</c> if unknown.</summary>
    public double? MaxHeight { get; init; }

    // --- CRS -----------------------------------------------------------------------------

    /// <summary>
    ///     <c>True</c> when the raster declared its own CRS in the file. <c>False</c> means the transform
    ///     is a guess; callers must never treat the guessed CRS as a user-declared one.
    /// </summary>
    public bool HasFileCrs { get; init; }

    /// <summary>
    ///     The file's own declared CRS, or the guessed CRS when <see cref="HasFileCrs" /> is <c>false</c>.
    ///     <c>null</c> when the raster has no CRS at all.
    /// </summary>
    public string FileCrsDescription { get; init; }

    /// <summary>Where <see cref="CrsDefinition" />/<see cref="CrsDescription" /> came from.</summary>
    public DemCrsOrigin CrsOrigin { get; init; } = DemCrsOrigin.Missing;

    /// <summary>
    ///     The file's own declared CRS definition (WKT), or the guessed CRS when <see cref="CrsOrigin" /> is
    ///     <see cref="DemCrsOrigin.Guessed" />. <c>null</c> when the raster declares no horizontal CRS and
    ///     nothing could be guessed either.
    /// </summary>
    public string CrsDefinition { get; init; }

    /// <summary>Human-readable friendly name/description of <see cref="CrsDefinition" />.</summary>
    public string CrsDescription { get; init; }

    /// <summary>
    ///     <c>True</c> when the declared horizontal CRS is geographic, in which case
    ///     <see cref="Extent" /> is an axis-aligned range in degrees rather than metres.
    /// </summary>
    public bool IsGeographic { get; init; }

    /// <summary>Multiplier from the horizontal CRS's linear base unit to metres.</summary>
    public double LinearUnitsToMetres { get; init; } = 1.0;

    /// <summary>Human-readable horizontal CRS unit name, e.g. <c>metre</c> or <c>degree</c>.</summary>
    public string LinearUnitName { get; init; }

    /// <summary>Footprint reprojected to WGS84, in decimal degrees. Used for the overview map.</summary>
    public CoordinateExtent Wgs84Bounds { get; init; }

    /// <summary>
    ///     Ground pixel size in metres, for import checks and QA only. <c>NaN</c> when a metres size cannot
    ///     be derived.
    /// </summary>
    public double GroundResolutionMetres { get; init; } = double.NaN;

    /// <summary><c>True</c> if a horizontal CRS could be resolved for this raster.</summary>
    public bool HasCrs => CrsOrigin != DemCrsOrigin.Missing;
}
