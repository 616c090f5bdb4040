namespace TEMImage.Shared.Types;

/// <summary>Receiver channel of a sounding; Channel0/Channel1 are the .stb file's names for A/B.</summary>
public enum ChannelType
{
    A = 0,
    B = 1,
    Channel0 = A,
    Channel1 = B,
}
