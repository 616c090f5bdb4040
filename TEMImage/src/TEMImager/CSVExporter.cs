/*
 * Writes inverted resistivity models to Leapfrog-style CSV files and to a single general CSV. Both
 * public exports take the same path: models are filtered and sorted, each is given a sequential
 * hole ID, and its layers are expanded into depth intervals with resistivity and conductivity. The
 * Leapfrog export derives its sibling file names from the chosen path. It then either writes the
 * legacy semicolon set or splits each model's intervals at its DOI into above and below files
 * beside a collar file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace TEMImager;

/// <summary>
/// Leapfrog CSV exports: <c>_MOD.csv</c>, <c>_MOD_collar.csv</c>, <c>_MOD_survey.csv</c> (semicolon style),
/// or with <c>UseNewLeapfrogFormat</c>, comma style + <c>_MOD_collar.csv</c>, <c>_MOD_above_DOI.csv</c>, <c>_MOD_below_DOI.csv</c>
/// (splits each model when DOI exists; holes without DOI → only the below-DOI CSV).
/// </summary>
public static class CSVExporter
{
	private const bool UseNewLeapfrogFormat = true;

	/// <summary>
	/// Only the directory and the name without extension of filePath are used. For "C:\out\run.csv"
	/// the outputs are "C:\out\run_MOD_collar.csv" and similar, so existing files with those names
	/// are overwritten.
	/// </summary>
	public static void ExportModelToCsv(
		string filePath,
		Project project,
		Services.TEMProjectService temProjectService,
		int? lineFilter = null,
		string? inversionNameFilter = null,
		bool showMessageBox = true)
	{
		try
		{
			var ordered = GetOrderedModels(temProjectService, lineFilter, inversionNameFilter);
			// An empty selection returns before any directory or file is created.
			if (ordered.Count == 0)
			{
				if (showMessageBox)
					MessageBox.Show("No inversion models found to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// IDs follow the sort order from GetOrderedModels, so the same selection always
			// numbers holes the same way.
			var idMap = BuildHoleIdMap(ordered);

			// GetDirectoryName gives null for a root path and an empty string for a bare file
			// name; the null case falls back to the current directory.
			var dir = Path.GetDirectoryName(filePath) ?? ".";
			var baseName = Path.GetFileNameWithoutExtension(filePath);
			var modPath = Path.Combine(dir, baseName + "_MOD.csv");
			var surveyPath = Path.Combine(dir, baseName + "_MOD_survey.csv");
			var collarPath = Path.Combine(dir, baseName + "_MOD_collar.csv");

			Directory.CreateDirectory(dir);

			if (UseNewLeapfrogFormatRuntime())
			{
				var abovePath = Path.Combine(dir, baseName + "_MOD_above_DOI.csv");
				var belowPath = Path.Combine(dir, baseName + "_MOD_below_DOI.csv");
				ExportNewDoiSplitCsv(ordered, idMap, collarPath, abovePath, belowPath);
				if (showMessageBox)
					MessageBox.Show($"Exported:\n{collarPath}\n{abovePath}\n{belowPath}", "Leapfrog CSV Export", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			else
			{
				ExportLegacyCsv(ordered, idMap, modPath, surveyPath, collarPath);
				if (showMessageBox)
					MessageBox.Show($"Exported:\n{modPath}\n{surveyPath}\n{collarPath}", "Leapfrog CSV Export", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
		catch (Exception ex)
		{
			if (showMessageBox)
				MessageBox.Show("CSV export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
			// The exception is rethrown after the optional message, so callers passing
			// showMessageBox false must handle failures themselves.
			throw;
		}
	}

	/// <summary>
	/// General CSV for generic spreadsheet/GIS use. One row per inverted layer (from model depth/thickness).
	/// Columns: ID (hole index, e.g. 1,2,3…), Latitude, Longitude, Easting, Northing, Elevation,
	/// DepthFrom, DepthTo, Resistivity, Conductivity (mS/m). No collar or survey columns.
	/// </summary>
	public static void ExportModelToGeneralCsv(
		string filePath,
		Project project,
		Services.TEMProjectService temProjectService,
		int? lineFilter = null,
		string? inversionNameFilter = null,
		bool showMessageBox = true)
	{
		try
		{
			var ordered = GetOrderedModels(temProjectService, lineFilter, inversionNameFilter);
			if (ordered.Count == 0)
			{
				if (showMessageBox)
					MessageBox.Show("No inversion models found to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			var idMap = BuildHoleIdMap(ordered);
			var dir = Path.GetDirectoryName(filePath) ?? ".";
			Directory.CreateDirectory(dir);

			using (var w = new StreamWriter(filePath))
			{
				w.WriteLine("ID,Latitude,Longitude,Easting,Northing,Elevation,DepthFrom,DepthTo,Resistivity,Conductivity");

				foreach (var m in ordered)
				{
					// Location values are formatted once per model and repeated on every layer row
					// of that hole.
					var id = idMap[m];
					var lat = FormatGeo(m.Latitude);
					var lon = FormatGeo(m.Longitude);
					var em = Format2(m.UTMx);
					var nm = Format2(m.UTMy);
					var elev = Format2(m.UTMz);

					// A last layer with no stored thickness is drawn 20 m thick here.
					foreach (var (depthFrom, depthTo, rho) in EnumerateModelIntervals(m, 20))
					{
						w.WriteLine(string.Join(",",
							id,
							lat,
							lon,
							em,
							nm,
							elev,
							Format2(depthFrom),
							Format2(depthTo),
							Format2(rho),
							ComputeConductivityMsPerM(rho)));
					}
				}

				if (showMessageBox)
					MessageBox.Show("Exported:\n" + filePath, "General CSV Export", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
		catch (Exception ex)
		{
			if (showMessageBox)
				MessageBox.Show("General CSV export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
			throw;
		}
	}

	/// <summary>
	/// Invariant culture keeps the decimal point a dot, so values never clash with the comma or
	/// semicolon separators; 1234.5678 becomes "1234.57".
	/// </summary>
	private static string Format2(double d) => d.ToString("F2", CultureInfo.InvariantCulture);

	/// <summary>
	/// NaN or infinite coordinates become an empty cell; others keep eight decimals.
	/// </summary>
	private static string FormatGeo(double d)
	{
		if (!double.IsFinite(d))
			return string.Empty;
		return d.ToString("F8", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Selects the branch in ExportModelToCsv.
	/// </summary>
	private static bool UseNewLeapfrogFormatRuntime() => UseNewLeapfrogFormat;

	/// <summary>
	/// A null model collection gives an empty list, and a blank name filter means no name
	/// filtering. Names must match exactly and case-sensitively. Sorting is by line, then distance
	/// along the profile, then easting and northing.
	/// </summary>
	private static List<Services.InversionModel> GetOrderedModels(
		Services.TEMProjectService temProjectService,
		int? lineFilter,
		string? inversionNameFilter)
	{
		IEnumerable<Services.InversionModel> modelsQ = temProjectService.InversionModels ?? Enumerable.Empty<Services.InversionModel>();
		if (!string.IsNullOrWhiteSpace(inversionNameFilter))
			modelsQ = modelsQ.Where(m => string.Equals(m.InversionName, inversionNameFilter, StringComparison.Ordinal));
		if (lineFilter.HasValue)
			modelsQ = modelsQ.Where(m => m.LineNumber == lineFilter.Value);
		return modelsQ
			.OrderBy(m => m.LineNumber)
			.ThenBy(m => m.ProfileLocalDistance)
			.ThenBy(m => m.UTMx)
			.ThenBy(m => m.UTMy)
			.ToList();
	}

	/// <summary>
	/// Builds IDs of the form "ID1", "ID2", … keyed by the model object, so every writer can look
	/// up a model's ID.
	/// </summary>
	private static Dictionary<Services.InversionModel, string> BuildHoleIdMap(IReadOnlyList<Services.InversionModel> ordered)
	{
		var idMap = new Dictionary<Services.InversionModel, string>();
		for (int i = 0; i < ordered.Count; i++)
			idMap[ordered[i]] = $"ID{i + 1}";
		return idMap;
	}

	/// <summary>
	/// One row per inverted layer: <c>depth</c> = top, <c>depth+thickness</c> = bottom, rho = resistivity.
	/// A model without resistivity values yields no rows.
	/// </summary>
	private static IEnumerable<(double depthFrom, double depthTo, double rho)> EnumerateModelIntervals(
		Services.InversionModel? model,
		double defaultLastThickness)
	{
		// Null arrays are treated as empty, so a model without resistivity yields nothing.
		double[] rho = model!.Resistivity ?? Array.Empty<double>();
		double[] thk = model!.Thickness ?? Array.Empty<double>();

		if (rho.Length == 0)
			yield break;

		int nLayers = rho.Length;
		double cursor = 0;
		// Layer count comes from the resistivity array, and depths accumulate from zero. With rho
		// [100,50,10], thicknesses [5,15] and default 20, the intervals are 0–5, 5–20 and 20–40.
		for (int i = 0; i < nLayers; i++)
		{
			double th = ResolveLayerThickness(i, nLayers, thk, defaultLastThickness);
			double depthBottom = cursor + th;
			yield return (cursor, depthBottom, rho[i]);
			cursor = depthBottom;
		}
	}

	/// <summary>
	/// Writes three semicolon files in model order. Each layer row gets a fixed ResSTD of 99.00,
	/// each hole gets one vertical survey row (depth 0, dip 90, azimuth 0), and the collar holds
	/// coordinates plus DOI and fit. A missing final thickness is taken as 60 m.
	/// </summary>
	private static void ExportLegacyCsv(
		IReadOnlyList<Services.InversionModel> ordered,
		IReadOnlyDictionary<Services.InversionModel, string> idMap,
		string modPath,
		string surveyPath,
		string collarPath)
	{
		const double defaultLastThicknessM = 60;

		using (var modFile = new StreamWriter(modPath))
		{
			modFile.WriteLine("holeid;from;to;Res(Ohmm);ResSTD;Cond(ms/m)");
			foreach (var model in ordered)
			{
				var holeId = idMap[model!];
				foreach (var (depthFrom, depthTo, rho) in EnumerateModelIntervals(model, defaultLastThicknessM))
				{
					var resStr = Format2(rho);
					var conductivity = ComputeConductivityMsPerM(rho);
					modFile.WriteLine(string.Join(";",
						holeId,
						Format2(depthFrom),
						Format2(depthTo),
						resStr,
						Format2(99),
						conductivity));
				}
			}
		}

		using (var surveyFile = new StreamWriter(surveyPath))
		{
			surveyFile.WriteLine("holeid;depth;dip;azimuth");
			foreach (var model in ordered)
			{
				var holeId = idMap[model!];
				surveyFile.WriteLine(string.Join(";", holeId, Format2(0), Format2(90), Format2(0)));
			}
		}

		using (var collarFile = new StreamWriter(collarPath))
		{
			collarFile.WriteLine("holeid;x;y;z;DOI;Residual");
			foreach (var model in ordered)
			{
				var holeId = idMap[model!];
				var x = Format2(model!.UTMx);
				var y = Format2(model!.UTMy);
				var z = Format2(model!.UTMz);
				// A missing DOI or fit leaves an empty cell.
				var doi = model!.DOI.HasValue ? Format2(model!.DOI!.Value) : string.Empty;
				var fit = model!.DataFit.HasValue ? Format2(model!.DataFit!.Value) : string.Empty;
				collarFile.WriteLine(string.Join(";", holeId, x, y, z, doi, fit));
			}
		}
	}

	/// <summary>
	/// All three files are open at once, so each model is handled in a single pass that writes its
	/// interval rows and then its collar row.
	/// </summary>
	private static void ExportNewDoiSplitCsv(
		IReadOnlyList<Services.InversionModel> ordered,
		IReadOnlyDictionary<Services.InversionModel, string> idMap,
		string collarPath,
		string abovePath,
		string belowPath)
	{
		const double defaultLastThicknessM = 20;

		using (var aboveFile = new StreamWriter(abovePath))
		using (var belowFile = new StreamWriter(belowPath))
		using (var collarFile = new StreamWriter(collarPath))
		{
			aboveFile.WriteLine("Hole_ID,DepthFrom,DepthTo,Resistivity (ohm m),Conductivity (mS/m)");
			belowFile.WriteLine("Hole_ID,DepthFrom,DepthTo,Resistivity (ohm m),Conductivity (mS/m)");
			collarFile.WriteLine("Hole_ID,Easting,Northing,Elevation,Model_Depth,DOI_Standard,Residual");

			foreach (var model in ordered)
			{
				var holeId = idMap[model!];
				// A negative DOI is clamped to zero. NaN or infinite DOIs count as absent, so
				// every interval of that hole goes to the below file.
				var doi = model!.DOI.HasValue ? Math.Max(0.0, model!.DOI!.Value) : double.NaN;
				bool hasDoi = model!.DOI.HasValue && !double.IsNaN(model!.DOI!.Value) && !double.IsInfinity(model!.DOI!.Value);

				double maxDepth = 0.0;
				foreach (var (depthFrom, depthTo, rho) in EnumerateModelIntervals(model, defaultLastThicknessM))
				{
					// The deepest interval bottom becomes Model_Depth; a model with no layers
					// reports 0.00.
					maxDepth = Math.Max(maxDepth, depthTo);

					var rhoStr = Format2(rho);
					var conductivity = ComputeConductivityMsPerM(rho);

					// The boundary is inclusive on both sides. With DOI 30, a layer 10–30 goes
					// above, 30–50 goes below, and 20–40 is split.
					if (!hasDoi)
					{
						WriteModelIntervalRow(belowFile, holeId, depthFrom, depthTo, rhoStr, conductivity);
					}
					else if (depthTo <= doi)
					{
						WriteModelIntervalRow(aboveFile, holeId, depthFrom, depthTo, rhoStr, conductivity);
					}
					else if (depthFrom >= doi)
					{
						WriteModelIntervalRow(belowFile, holeId, depthFrom, depthTo, rhoStr, conductivity);
					}
					else
					{
						// The straddling layer is cut at the DOI into 20–30 above and 30–40 below,
						// and both parts keep the same resistivity.
						WriteModelIntervalRow(aboveFile, holeId, depthFrom, doi, rhoStr, conductivity);
						WriteModelIntervalRow(belowFile, holeId, doi, depthTo, rhoStr, conductivity);
					}
				}

				var fitStr = model!.DataFit.HasValue ? Format2(model!.DataFit!.Value) : string.Empty;
				// DOI_Standard holds the clamped DOI, or an empty cell when absent.
				var doiStr = hasDoi ? Format2(doi) : string.Empty;
				collarFile.WriteLine(string.Join(",",
					holeId,
					Format2(model!.UTMx),
					Format2(model!.UTMy),
					Format2(model!.UTMz),
					Format2(maxDepth),
					doiStr,
					fitStr));
			}
		}
	}

	/// <summary>
	/// Shared comma-separated row layout for the above and below files.
	/// </summary>
	private static void WriteModelIntervalRow(
		TextWriter writer,
		string holeId,
		double depthFrom,
		double depthTo,
		string resistivity,
		string conductivity)
	{
		writer.WriteLine(string.Join(",",
			holeId,
			Format2(depthFrom),
			Format2(depthTo),
			resistivity,
			conductivity));
	}

	/// <summary>
	/// Stored thicknesses are clamped to at least zero. Where the array runs short, only the last
	/// layer gets the default. With four layers and two thicknesses, layer index 2 is 0 m thick and
	/// index 3 gets the default.
	/// </summary>
	private static double ResolveLayerThickness(int layerIndex, int nLayers, IReadOnlyList<double> thicknesses, double defaultLastThickness)
	{
		if (layerIndex < thicknesses.Count)
			return Math.Max(0, thicknesses[layerIndex]);
		if (layerIndex == nLayers - 1)
			return defaultLastThickness;
		return 0;
	}

	/// <summary>
	/// Conductivity in mS/m is 1000 / resistivity; 50 ohm m gives "20.00". Zero, negative, NaN or
	/// infinite resistivity gives an empty cell.
	/// </summary>
	private static string ComputeConductivityMsPerM(double resistivityOhmM)
	{
		if (resistivityOhmM <= 0 || double.IsNaN(resistivityOhmM) || double.IsInfinity(resistivityOhmM))
			return string.Empty;
		return (1000.0 / resistivityOhmM).ToString("F2", CultureInfo.InvariantCulture);
	}
}
