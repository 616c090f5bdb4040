namespace VirtualGrid.Common
{
    /// <summary>
    /// Marks the smallest column identity allowed to participate in row presentation keys.
    /// </summary>
    public abstract class ColumnPresentationKey
    {
        /// <summary>
        /// The protected constructor means only derived types can create keys.
        /// </summary>
        protected ColumnPresentationKey()
        {
        }
    }
}
