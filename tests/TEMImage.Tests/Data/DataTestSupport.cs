/*
 * Helpers for the data tests: a throwaway folder, an in-memory setting that stands in for a
 * feature's settings file, the program's SQLite database service wired as the workspace feature
 * wires it, and a writer of small instrument files.
 */
using System.ComponentModel;
using System.Text;
using FileReaderNET.STB;
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.Workspace.Service;
using TEMImage.Features.Workspace.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Database;
using TEMImage.Shared.Database.Service;
using TEMImage.Shared.Services.AvaloniaServices;

namespace TEMImage.Tests.Data;

/// <summary>A fresh folder per test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path for
    /// each instance; Dispose deletes it with all its contents.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("temimage-").FullName;

    /// <summary>
    /// Only builds the path; the file is not created.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>Application settings of one feature held in memory, as the settings file would hold them.</summary>
public sealed class MemorySetting<T> : ISetting<T> where T : class, new()
{
    public T Value { get; set; } = new();
    /// <summary>
    /// The untyped view casts on set, so assigning a value of another type throws
    /// InvalidCastException.
    /// </summary>
    object ISetting.Value { get => Value; set => Value = (T)value; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public event PropertyChangedEventHandler? ParentChanged;

    /// <summary>
    /// Replaces Value with the modifier's result and raises PropertyChanged for Value; setting
    /// Value directly raises nothing.
    /// </summary>
    public ISetting<T> Modify(Func<T, T> modifier)
    {
        Value = modifier(Value);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        return this;
    }

    public Type GetSettingType() => typeof(T);
    public string GetSettingName() => typeof(T).Name;
    public void OnChildChanged(object? sender, PropertyChangedEventArgs e) => ParentChanged?.Invoke(sender, e);
    /// <summary>
    /// The members from here on throw, so any code under test that copies, compares or descends
    /// into the settings fails here.
    /// </summary>
    public ISetting CopyToMemory(bool keepParent = false) => throw new NotSupportedException();
    public ISetting GetSubSetting(string setting, Type type) => throw new NotSupportedException();
    public bool HasChanges(ISetting? original) => throw new NotSupportedException();
    public ISetting<TSub> GetSubSetting<TSub>(string setting) where TSub : new() => throw new NotSupportedException();
    ISettingReader<TSub> ISettingReader<T>.GetSubSetting<TSub>(string setting) => throw new NotSupportedException();
}

/// <summary>The program's database service over the program's schema, as the workspace feature wires it.</summary>
public static class TestDatabase
{
    /// <summary>
    /// With no history given, a new recent-workspaces manager over an empty in-memory
    /// WorkspaceSettings is used, so tests share no history.
    /// </summary>
    public static SQLiteDatabaseService<DatabaseStructure> Create(RecentWorkspacesManager? history = null)
        => new(new WorkspacePathUpdater(history ?? new RecentWorkspacesManager(new MemorySetting<WorkspaceSettings>())),
            NullLoggerFactory.Instance, new AvaloniaDispatcher());

    /// <summary>A new, empty workspace file connected the way the program opens a new workspace.</summary>
    public static async Task<SQLiteDatabaseService<DatabaseStructure>> CreateWorkspaceAsync(string path)
    {
        // Creates the empty file and closes it at once, so the connection opens a file that exists
        // and is no longer held open.
        await System.IO.File.Create(path).DisposeAsync();
        var db = Create();
        var error = await db.ConnectAsync(path, false);
        // A failed connection ends the test with the service's own error message.
        Assert.False(error.IsError, error.ErrorMessage);
        return db;
    }
}

/// <summary>
/// Instrument files written byte by byte with the program's STBWriter in the 4.4 layout with
/// tapered gates (save stack type 3), as the instrument records them.
/// </summary>
public static class StbTestFile
{
    /// <summary>
    /// Raw string literal, so the indentation up to the closing quotes is stripped. Each gate list
    /// holds three times, matching the three-value float arrays written for each stack.
    /// </summary>
    public const string Protocol = """
        InstrumentType tTEM
        LM_DataFactor 1
        HM_DataFactor 1
        LM_GateTimeShift 0
        HM_GateTimeShift 0
        LM_ChA_OpenTime 10 20 30
        LM_ChA_CenterTime 15 25 35
        LM_ChA_CloseTime 20 30 40
        HM_ChA_OpenTime 40 80 160
        HM_ChA_CenterTime 60 120 240
        HM_ChA_CloseTime 80 160 320
        RxCoil_XYZPos -9.28 0 2.0
        TxLoop_XYZPos 0 0 0.5
        TxLoop_XYLength 4 2
        TxLoop_NTurns 1
        LM_Tx_TargetCurrent 3
        HM_Tx_TargetCurrent 30
        LM_Waveform_Time -900 0 2
        LM_Waveform_Amplitude 0 1 0
        HM_Waveform_Time -1800 0 4
        HM_Waveform_Amplitude 0 1 0
        LPFilter_1order 300000
        GPS0_XYZPos 1.5 0 1.2
        GPS1_XYZPos 1.5 0 1.2
        LM_PeriodTime 1000
        HM_PeriodTime 2000
        LM_StackSize 10
        HM_StackSize 10
        LM_OnTime 900
        HM_OnTime 1800
        UniStd 0.02
        ChA_WinFunc 0
        ChA_WinFuncPar1 0
        ChB_WinFunc 0
        ChB_WinFuncPar1 0
        """;

    /// <summary>
    /// A sounding of <paramref name="stacks"/> datastacks, one a second from <paramref name="start"/>,
    /// alternating low and high moment, moving north 1 m a stack from the given position.
    /// </summary>
    public static void Write(string path, DateTime start, double latitude, double longitude, int stacks = 6)
    {
        // Writes the header (two bytes, the version line, the protocol text, then fixed header
        // fields) and then one record per stack; the using disposes the writer when Write returns.
        using var writer = new STBWriter(File.Create(path));
        writer.Write((byte)4);
        writer.Write((byte)4);
        writer.WriteString("VERSION 4.4");
        writer.WriteString(Protocol);
        writer.Write(3u);
        writer.Write((byte)1);
        writer.Write('R');
        writer.Write(Encoding.ASCII.GetBytes("SN000001"));
        writer.WriteFloat(1.0f);
        writer.Write(new byte[4]);

        for (int i = 0; i < stacks; i++)
        {
            // Stack i is stamped start plus i seconds and moved i × 1e-5 degrees north, about 1.1
            // m a step; with six stacks the last one is 5 s and 5e-5 degrees from the first.
            var time = start.AddSeconds(i);
            var lat = latitude + i * 1e-5;
            // Odd stacks write true here and a target current of 30 below, even ones false and 3,
            // matching the protocol's HM and LM currents, so stack 0 is low moment.
            writer.Write(i % 2 == 1);
            writer.WriteChannelID(STBReaderNET.STB.Datastack.ChannelID.A);
            writer.Write(3u);
            writer.Write(100u);
            writer.Write(true);
            writer.WriteFloat(12f);
            // The same fix is written four times for each stack.
            for (int g = 0; g < 4; g++)
                WriteGps(writer, time, lat, longitude);
            for (int a = 0; a < 4; a++)
                writer.Write(0.0);
            writer.Write((uint)i);
            writer.Write(new byte[] { 20, 21, 22, 23 });
            writer.WriteFloat(48f);
            writer.WriteFloat(24f);
            writer.WriteFloat(24f);
            writer.WriteFloat(i % 2 == 1 ? 30f : 3f);
            writer.Write(100u);
            writer.WriteFloats([1e-6f, 1e-7f, 1e-8f]);
            writer.WriteFloats([1e-8f, 1e-9f, 1e-10f]);
            writer.WriteEndTag();
        }
    }

    private static void WriteGps(STBWriter writer, DateTime time, double latitude, double longitude)
    {
        // Time as whole microseconds since the Unix epoch; the cast drops any fraction.
        writer.Write((ulong)(time - DateTime.UnixEpoch).TotalMicroseconds);
        writer.WriteFloat(1.0f);
        writer.WriteFloat(0f);
        writer.Write(true);
        writer.Write((byte)1);
        writer.Write(latitude);
        writer.Write(longitude);
        writer.WriteFloat(20f);
        writer.Write((byte)9);
        writer.Write((byte)1);
    }
}
