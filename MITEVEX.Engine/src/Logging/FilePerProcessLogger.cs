using MITEVEX.Core.Utilities;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Logging;

/// <summary>
/// The log of one running process (an algo, an automation): its entries as they happen.
/// </summary>
public interface IFilePerProcessLogger<T> : IDisposable
{
    /// <summary>
    /// The latest entries, newest last.
    /// </summary>
    List<T> RecentLogItems { get; }

    Task LogItem(T item, LoggerLevel level = LoggerLevel.Info);

    /// <summary>
    /// Every entry the process's file holds, oldest first.
    /// </summary>
    Task<List<T>> GetFullLogHistory();
}

/// <summary>
/// Writes each entry as one JSON line to the process's own file, in the background through an
/// all-items buffer, and keeps the latest entries in memory. Entries at debug level or below go to
/// the file only, never to the recent list.
/// </summary>
public class FilePerProcessLogger<T> : IFilePerProcessLogger<T>
{
    public const int MaxRecentItems = 200;

    private readonly string _filePath;
    private readonly ILogger _logger;
    private readonly IBufferManager _bufferManager;
    private readonly SWSingleActionBuffer<T> _fileBuffer;
    private readonly LinkedList<T> _recentItems = new();
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public FilePerProcessLogger(string filePath, string processId, ILogger logger, IBufferManager bufferManager)
    {
        _filePath = filePath;
        _logger = logger;
        _bufferManager = bufferManager;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        _fileBuffer = bufferManager.CreateAllItemsBuffer<T>(WriteToFile, $"{GetType().Name}|{processId}");
    }

    public List<T> RecentLogItems
    {
        get
        {
            lock (_recentItems)
            {
                return _recentItems.ToList();
            }
        }
    }

    public async Task LogItem(T item, LoggerLevel level = LoggerLevel.Info)
    {
        if (level > LoggerLevel.Debug)
        {
            lock (_recentItems)
            {
                _recentItems.AddLast(item);
                if (_recentItems.Count > MaxRecentItems)
                {
                    _recentItems.RemoveFirst();
                }
            }
        }
        await _fileBuffer.Enqueue(item);
    }

    public async Task<List<T>> GetFullLogHistory()
    {
        await _fileLock.WaitAsync();
        try
        {
            if (!File.Exists(_filePath))
            {
                return new List<T>();
            }
            var lines = await File.ReadAllLinesAsync(_filePath);
            return lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => SWSerializer.Deserialize<T>(l)!).ToList();
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private async Task WriteToFile(T item)
    {
        await _fileLock.WaitAsync();
        try
        {
            await File.AppendAllTextAsync(_filePath, SWSerializer.SerializeIgnoreNull(item!) + Environment.NewLine);
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(FilePerProcessLogger<T>));
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public void Dispose()
    {
        _bufferManager.DisposeOfBuffer(_fileBuffer);
    }
}
