using System;
using System.Numerics;

namespace STBReaderNET.Protocol;

/// <summary>
/// A position or size from the protocol text, e.g. "RxCoil_XYZPos -13.0 0 2.0" or
/// "TxLoop_XYLength 40 40". Components beyond those given read as 0.
/// </summary>
public readonly struct ProtocolVector
{
    private readonly double[] _values;

    public ProtocolVector(params double[] values)
    {
        _values = values ?? [];
    }

    public int Length => _values?.Length ?? 0;

    public double this[int index] => _values != null && index < _values.Length ? _values[index] : 0.0;

    public double X => this[0];
    public double Y => this[1];
    public double Z => this[2];

    public static implicit operator Vector3(ProtocolVector vector) => new((float)vector.X, (float)vector.Y, (float)vector.Z);
}
