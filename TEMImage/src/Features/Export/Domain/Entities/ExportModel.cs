namespace TEMImage.Features.Export.Domain.Entities
{
    /// <summary>
    /// Fields, not properties, so the record's value equality compares the array references, not
    /// their contents.
    /// </summary>
    public record ExportModel
    {
        /// <summary>
        /// Resistivity results from inversion.
        /// </summary>
        public required double[] Resistivity;

        /// <summary>
        /// Thickness of all layers, except for the last to infinity.
        /// </summary>
        public required double[] Thickness;

        /// <summary>
        /// Depth of each discrete layer measured from the top.
        /// </summary>
        public List<double> Depths;

        /// <summary>
        /// Station number for the inversion.
        /// </summary>
        public int StationNumber;

        /// <summary>
        /// Line number for the inversion.
        /// </summary>
        public int LineNumber;

        /// <summary>
        /// Projection of UTM-X.
        /// </summary>
        public double UTM_X;

        /// <summary>
        /// Projection of UTM-Y.
        /// </summary>
        public double UTM_Y;

        /// <summary>
        /// Projection of UTM-Z.
        /// </summary>
        public double UTM_Z;

        /// <summary>
        /// Depth of investigation from inversion.
        /// </summary>
        public double Doi;

        /// <summary>
        /// Least squares fit from inversion.
        /// </summary>
        public double Datafit;

        /// <summary>
        /// Calculated distance of the current profile base.
        /// </summary>
        public double? ProfileLocalDistance;
    }
}
