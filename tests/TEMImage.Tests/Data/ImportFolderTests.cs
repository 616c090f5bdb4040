/*
 * Tests for the checks a survey folder passes before import, each on its own temporary folder. A
 * test writes binary soundings with StbTestFile and plain-text station and line files, then runs
 * the validation use case, the station file reader or the line file check. Each of these is built
 * directly over a fresh test database with a null logger.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.FileImport.Data.Services;
using TEMImage.Features.FileImport.Domain.UseCases.Implementations;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Data;

/// <summary>
/// The checks a survey folder passes before its import: the instrument files, the station file
/// beside each and the line file.
/// </summary>
public class ImportFolderTests
{
    private static readonly DateTime Start = new(2024, 6, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each call builds a new use case over its own test database, so no test sees rows left by
    /// another.
    /// </summary>
    private static FileValidationUseCase Validation()
        => new(new FileAndDataRepository(TestDatabase.Create()), NullLogger<FileValidationUseCase>.Instance);

    [Fact]
    public async Task Two_soundings_with_their_station_files_and_a_line_file_are_found_and_read()
    {
        using var folder = new TempFolder();
        StbTestFile.Write(folder.File("L1_S1.stb"), Start, 56.0, 10.0);
        StbTestFile.Write(folder.File("L1_S2.stb"), Start.AddMinutes(1), 56.001, 10.0);
        // Only L1_S1 gets a station file, and it carries an extra Notes key; the assertions below
        // still expect both soundings in the single validated group and a successful read of this
        // file.
        await File.WriteAllLinesAsync(folder.File("L1_S1.stn"),
            ["Project = Fjord", "Heading = 90", "Latitude = 56.0", "Longitude = 10.0", "LineNo = 1", "StationNo = 1", "Notes = wet"]);
        await File.WriteAllLinesAsync(folder.File("survey.lin"),
            ["01-06-2024 09:00:00 1 56.0 10.0 ! Start", "01-06-2024 09:02:00 1 56.0 10.0 ! End"]);
        var search = new FileSearchService();

        var validation = await Validation().ValidateFiles(folder.Path);
        var station = await new ReadStationFileUseCase(NullLogger<ReadStationFileUseCase>.Instance).ReadStationFileAsync(folder.File("L1_S1.stn"));
        // Single() fails the test unless exactly one line file is found in the folder.
        var lines = new ImportLineFileUseCase(new FileAndDataRepository(TestDatabase.Create())).ValidateLineFile(search.FindLineFiles(folder.Path).Single());

        Assert.Equal(2, search.FindStbFiles(folder.Path).Count);
        Assert.False(validation.NoFiles);
        var protocol = Assert.Single(validation);
        Assert.Equal(InstrumentType.tTEM, protocol.Value.InstrumentType);
        Assert.Equal(2, protocol.Value.List.Count);
        Assert.True(station.IsSuccess);
        Assert.Equal(("Fjord", 1, 1, 90.0), (station.Value!.ProjectName, station.Value.LineNumber, station.Value.StationNumber, station.Value.Heading));
        // The dates are read day first, so the End row's 01-06-2024 09:02:00 becomes the line's
        // end time, two minutes after Start.
        Assert.Equal(Start.AddMinutes(2), Assert.Single(lines.Value!).EndTime);
    }

    [Fact]
    public async Task An_empty_folder_has_no_files_to_import()
    {
        using var folder = new TempFolder();

        var validation = await Validation().ValidateFiles(folder.Path);

        // An empty folder sets NoFiles but lists nothing under EmptyFiles, which is how the report
        // tells it apart from a folder holding only unreadable soundings.
        Assert.True(validation.NoFiles);
        Assert.Empty(validation.EmptyFiles);
    }

    [Fact]
    public async Task A_corrupt_sounding_is_set_aside_as_holding_no_data()
    {
        using var folder = new TempFolder();
        StbTestFile.Write(folder.File("good.stb"), Start, 56.0, 10.0);
        var bytes = await File.ReadAllBytesAsync(folder.File("good.stb"));
        // The copy keeps only the first third of the bytes, so the file exists with the sounding
        // extension but cannot be read in full. Deleting the good file leaves the corrupt one as
        // the folder's only sounding.
        await File.WriteAllBytesAsync(folder.File("corrupt.stb"), bytes[..(bytes.Length / 3)]);
        File.Delete(folder.File("good.stb"));

        var validation = await Validation().ValidateFiles(folder.Path);

        Assert.True(validation.NoFiles);
        Assert.Equal([folder.File("corrupt.stb")], validation.EmptyFiles);
    }
}
