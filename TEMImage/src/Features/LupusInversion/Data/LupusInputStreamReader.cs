/*
 * Reads a Lupus input JSON object from a stream without loading all of it. ReadHeadAsync fills a
 * buffer and reparses it from the start until both Lupus_Settings and the first Model_position
 * element are parsed, doubling the buffer whenever parsing stops short. ReadMomentsAsync streams
 * the input in chunks through a MomentScan, which keeps Utf8JsonReader state between chunks and
 * collects each defined integer MomentType value. Bytes of an unfinished token are moved to the
 * buffer start and completed by the next read.
 */
using System.Runtime;
using System.Text.Json;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Data;

internal static class LupusInputStreamReader
{
  private const int InitialHeadBytes = 64 * 1024;
  private const int MomentChunkBytes = 1024 * 1024;
  /// <summary>
  /// Scanning stops early once this many distinct moments have been found.
  /// </summary>
  private static readonly int MomentTypeCount = Enum.GetValues<MomentType>().Length;

  public static async Task<(LupusSettings settings, ModelPosition? firstModel)> ReadHeadAsync(
    Stream input, CancellationToken ct, int initialBytes = InitialHeadBytes)
  {
    byte[] buffer = new byte[Math.Max(1, initialBytes)];
    int filled = 0;

    while (true)
    {
      while (filled < buffer.Length)
      {
        int read = await input.ReadAsync(buffer.AsMemory(filled), ct);
        if (read == 0)
          break;

        filled += read;
      }

      // A short fill means the stream ended, so the parse is marked final and TryReadHead accepts
      // whatever it has found.
      bool exhausted = filled < buffer.Length;
      if (TryReadHead(buffer.AsSpan(0, filled), exhausted, out var head))
        return head;

      Array.Resize(ref buffer, buffer.Length * 2);
    }
  }

  public static async Task<IReadOnlySet<MomentType>> ReadMomentsAsync(
    Stream input, CancellationToken ct, int chunkBytes = MomentChunkBytes)
  {
    var moments = new HashSet<MomentType>();
    var scan = new MomentScan();
    var buffer = new byte[Math.Max(1, chunkBytes)];
    int carried = 0;
    long total = 0;

    int read;
    bool isFinalBlock;
    do
    {
      // A single token larger than the buffer leaves the buffer full of carried bytes, so the
      // buffer is doubled.
      if (carried == buffer.Length)
        Array.Resize(ref buffer, buffer.Length * 2);

      read = await input.ReadAsync(buffer.AsMemory(carried), ct);

      total += read;
      if (total == 0) return moments;

      int filled = carried + read;
      // A read of zero bytes marks end of stream, and the carried bytes are parsed as the final
      // block.
      isFinalBlock = read == 0;
      int consumed = scan.Feed(buffer.AsSpan(0, filled), isFinalBlock, moments);

      carried = filled - consumed;
      buffer.AsSpan(consumed, carried).CopyTo(buffer);
    }

    while (!isFinalBlock && moments.Count != MomentTypeCount);

    return moments;
  }

  /// <summary>
  /// Returns false when the bytes run out before both values are known and more may follow. On the
  /// final block it returns true with whatever was found.
  /// </summary>
  private static bool TryReadHead(
    ReadOnlySpan<byte> json,
    bool isFinalBlock,
    out (LupusSettings settings, ModelPosition? firstModel) head)
  {
    head = default;

    if (json.IsEmpty)
      return isFinalBlock;

    var reader = new Utf8JsonReader(json, isFinalBlock: isFinalBlock, state: default);

    LupusSettings? settings = null;
    ModelPosition? firstModel = null;
    bool settingsRead = false;
    bool modelRead = false;

    if (!reader.Read())
      return isFinalBlock;

    if (reader.TokenType != JsonTokenType.StartObject)
      throw new JsonException("A Lupus input is a JSON object.");

    // modelRead is set even for an empty array. Once both flags are set, the rest of the document
    // is left unparsed.
    while (!(settingsRead && modelRead))
    {
      if (!reader.Read())
        return Ended(isFinalBlock, settings, firstModel, out head);

      if (reader.TokenType == JsonTokenType.EndObject)
        break;

      bool isSettings = reader.ValueTextEquals("Lupus_Settings"u8);
      bool isModel = reader.ValueTextEquals("Model_position"u8);

      if (!reader.Read())
        return Ended(isFinalBlock, settings, firstModel, out head);

      if (isSettings)
      {
        // IsWholeValueBuffered gets a copy of the reader, so TrySkip tests that the value is
        // complete without moving this reader.
        if (!IsWholeValueBuffered(reader))
          return Ended(isFinalBlock, settings, firstModel, out head);

        settings = JsonSerializer.Deserialize<LupusSettings>(ref reader);
        settingsRead = true;
        continue;
      }

      if (isModel && reader.TokenType == JsonTokenType.StartArray)
      {
        modelRead = true;

        if (!reader.Read())
          return Ended(isFinalBlock, settings, firstModel, out head);

        if (reader.TokenType != JsonTokenType.EndArray)
        {
          if (!IsWholeValueBuffered(reader))
            return Ended(isFinalBlock, settings, firstModel, out head);

          firstModel = JsonSerializer.Deserialize<ModelPosition>(ref reader);

          // Lupus_Settings may come after the array, so the remaining elements are skipped to
          // reach it.
          if (!settingsRead && !SkipRestOfArray(ref reader))
            return Ended(isFinalBlock, settings, firstModel, out head);
        }
        continue;
      }

      if (!reader.TrySkip())
        return Ended(isFinalBlock, settings, firstModel, out head);
    }

    head = (settings!, firstModel);
    return true;
  }

  private static bool Ended(
    bool isFinalBlock,
    LupusSettings? settings,
    ModelPosition? firstModel,
    out (LupusSettings settings, ModelPosition? firstModel) head)
  {
    head = (settings!, firstModel);
    return isFinalBlock;
  }

  private static bool IsWholeValueBuffered(Utf8JsonReader reader)
  {
    return reader.TrySkip();
  }

  /// <summary>
  /// Reads the start of each element and skips it whole. Returns true at EndArray and false if the
  /// data runs out.
  /// </summary>
  private static bool SkipRestOfArray(ref Utf8JsonReader reader)
  {
    do
    {
      if (!reader.Read())
        return false;

      if (reader.TokenType == JsonTokenType.EndArray)
        return true;
    }
    while (reader.TrySkip());

    return false;
  }

  private sealed class MomentScan
  {
    /// <summary>
    /// Both fields survive between Feed calls because a property name and its value may fall in
    /// different chunks.
    /// </summary>
    private JsonReaderState _state;
    private bool _nextValueIsMoment;

    public int Feed(ReadOnlySpan<byte> json, bool isFinalBlock, HashSet<MomentType> moments)
    {
      var reader = new Utf8JsonReader(json, isFinalBlock, _state);

      while (reader.Read())
      {
        if (_nextValueIsMoment)
        {
          _nextValueIsMoment = false;

          // Values that are not numbers, or that do not match a defined MomentType, are ignored.
          if (reader.TokenType == JsonTokenType.Number
              && reader.TryGetInt32(out int value)
              && Enum.IsDefined(typeof(MomentType), value))
          {
            moments.Add((MomentType)value);
          }
        }
        else if (reader.TokenType == JsonTokenType.PropertyName
                 && reader.ValueTextEquals("MomentType"u8))
        {
          _nextValueIsMoment = true;
        }
      }

      _state = reader.CurrentState;
      // BytesConsumed covers only complete tokens, and the caller carries the rest over.
      return (int)reader.BytesConsumed;
    }
  }
}
