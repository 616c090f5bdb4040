namespace STBReaderNET.Protocol;

/// <summary>Receiver coil and transmitter loop geometry, currents and waveforms.</summary>
public class ProtocolRxTxSpecs
{
    public ProtocolVector RxCoil_XYZPos;
    public ProtocolVector TxLoop_XYZPos;
    public ProtocolVector TxLoop_XYLength;
    public int TxLoop_NTurns;
    public double LM_Tx_TargetCurrent;
    public double HM_Tx_TargetCurrent;
    /// <summary>Waveform breakpoints; times in microseconds.</summary>
    public double[] LM_Waveform_Time = [];
    public double[] LM_Waveform_Amplitude = [];
    public double[] HM_Waveform_Time = [];
    public double[] HM_Waveform_Amplitude = [];
    public double[] LPFilter_1order = [];
}
