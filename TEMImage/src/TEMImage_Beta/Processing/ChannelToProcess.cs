/*
 * Selects which channel processing works on: LM, HM, or both together.
 */
namespace TEMImage_Beta.Processing
{
    public enum ChannelToProcess
    {
        LM,
        HM,
        Both
    }
}
