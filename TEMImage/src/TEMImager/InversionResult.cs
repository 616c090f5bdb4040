/*
 * Pairs an inversion name with its list of Model objects, which starts empty.
 */
using System.Collections.Generic;

namespace TEMImager
{
    public class InversionResult
    {
        public string InversionName { get; set; } = string.Empty;
        public List<Model> ModelList { get; set; } = new List<Model>();
    }
}
