namespace MITEVEX.Utilities.Buffers;

/// <summary>
/// The last Capacity numbers added; once full, each new number overwrites the oldest.
/// </summary>
public class CircularBuffer
{
    private readonly double[] _values;
    private readonly object _lock = new();
    private int _next;
    private int _count;

    public CircularBuffer(int capacity)
    {
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity must be positive.");
        _values = new double[capacity];
    }

    public int Count
    {
        get { lock (_lock) return _count; }
    }

    public void AddOrOverride(double value)
    {
        lock (_lock)
        {
            _values[_next] = value;
            _next = (_next + 1) % _values.Length;
            if (_count < _values.Length)
                _count++;
        }
    }

    /// <summary>
    /// The mean of the values held; 0 when empty.
    /// </summary>
    public double GetAverage()
    {
        lock (_lock)
        {
            if (_count == 0)
                return 0d;
            double sum = 0d;
            for (int i = 0; i < _count; i++)
                sum += _values[i];
            return sum / _count;
        }
    }

    /// <summary>
    /// A copy of the values held, in ascending order.
    /// </summary>
    public double[] GetSortedSnapshot()
    {
        double[] snapshot;
        lock (_lock)
        {
            snapshot = new double[_count];
            Array.Copy(_values, snapshot, _count);
        }
        Array.Sort(snapshot);
        return snapshot;
    }
}
