namespace VeldaTro.Scotland.Portable.Library
{
    public class EntryConstants
    {
        // The padding that an in-place update leaves, and empty trailing columns.
        public static readonly char[] TrimEndOfCSVRow = { ' ', ',' };
    }
}
