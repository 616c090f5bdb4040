/*
 * Chooses whether data is displayed averaged or as raw values.
 */
namespace TEMImager
{
    public enum DataDisplayMode
    {
        Averaged,
        Raw
    }
}
