using System.Linq;

namespace TEMImage_Beta.Processing
{
    public static class Extensions
    {
        /// <summary>
        /// Mengembalikan nilai median dari sequence double
        /// </summary>
        public static double Median(this double[] source)
        {
            // A null or empty array yields 50.0, not zero or NaN, so callers cannot tell an empty
            // input from a real median of 50.
            if (source == null || source.Length == 0)
                return 50.0;

            // Urutkan array
            double[] sorted = source.OrderBy(n => n).ToArray();
            int count = sorted.Length;

            // With an even count the result is the mean of the two middle values, e.g. {1, 3, 5,
            // 7} gives (3 + 5) / 2 = 4.
            if (count % 2 == 0)
            {
                // Jumlah elemen genap, rata-rata dua nilai di tengah
                double val1 = sorted[(count / 2) - 1];
                double val2 = sorted[count / 2];
                return (val1 + val2) / 2.0;
            }
            else
            {
                // Jumlah elemen ganjil, nilai tengah
                return sorted[count / 2];
            }
        }
    }
}
