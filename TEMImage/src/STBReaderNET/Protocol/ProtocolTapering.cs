namespace STBReaderNET.Protocol;

/// <summary>Gate window function and its parameter per receiver channel.</summary>
public class ProtocolTapering
{
    public int ChA_WinFunc;
    public double ChA_WinFuncPar1;
    public int ChB_WinFunc;
    public double ChB_WinFuncPar1;
}
