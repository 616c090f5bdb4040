/*
 * Reads STB soundings with the STBReaderNET library. One test writes a file with StbTestFile and
 * checks the header sections and datastacks that read back from it. The other feeds protocol text
 * straight to the protocol reader.
 */
using STBReaderNET.STB;

namespace TEMImage.Tests.Data;

public class StbFileTests
{
    [Fact]
    public void A_written_sounding_reads_back_with_its_protocol_sections_and_datastacks()
    {
        using var folder = new TempFolder();
        var start = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        StbTestFile.Write(folder.File("s1.stb"), start, 56.0, 10.0);

        var file = STBFile.Read(folder.File("s1.stb"), out var messages);

        Assert.Empty(messages);
        Assert.Equal("tTEM", file.Header.InstrumentInfo!.InstrumentType);
        Assert.Equal(new[] { 60.0, 120.0, 240.0 }, file.Header.ProcessedGateTimes!.HM_ChA_CenterTime);
        Assert.Equal(-9.28, file.Header.RxTxSpecs!.RxCoil_XYZPos.X);
        Assert.Equal(2, file.Header.RxTxSpecs.TxLoop_XYLength.Y);
        Assert.Equal(1800, file.Header.Timing.HM_OnTime);
        Assert.Equal(1.2f, ((System.Numerics.Vector3)file.Header.Aux.GPS0_XYZPos).Z);
        // Six datastacks are read. The one at index 1 is high moment, and the one at index 5
        // starts its GPS time five seconds after the written start.
        Assert.Equal(6, file.AllDatastacks.Count);
        Assert.True(file.AllDatastacks[1].HighMoment);
        Assert.Equal(start.AddSeconds(5), file.AllDatastacks[5].GPSStart.Time);
        Assert.Equal(new[] { 1e-6f, 1e-7f, 1e-8f }, file.AllDatastacks[0].TaperedData);
    }

    [Fact]
    public void Protocol_lines_the_reader_does_not_know_are_noted_and_the_rest_is_read()
    {
        var messages = new STBReaderNET.Protocol.ProtocolMessageCollection();
        var reader = new STBReaderNET.Protocol.ProtocolReader(4, 4, messages);

        // From these four lines the test expects LM_PeriodTime read as 1000, two noted messages,
        // and no receiver and transmitter section, since no line gives one.
        reader.Loads("# comment\nUnknownKey 1 2\nLM_PeriodTime = 1000\nLM_StackSize abc\n");

        Assert.Equal(1000, reader.Timing.LM_PeriodTime);
        Assert.Equal(2, messages.Count);
        Assert.Null(reader.RxTxSpecs);
    }
}
