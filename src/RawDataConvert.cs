namespace VeldaTro.Scotland.Portable.Library
{
    public class RawDataConvert
    {
        // Reads the number in the field at 0-based start, spaces trimmed. A field cut by the end
        // of the line is read as far as it goes; where there is no number the value is 0.
        public static void GetValueFromString(string line, int start, int width, out long value)
        {
            value = 0;
            if (start >= line.Length)
            {
                return;
            }
            if (start + width > line.Length)
            {
                width = line.Length - start;
            }
            // TryParse leaves 0 where the field holds no number.
            long.TryParse(line.Substring(start, width).Trim(), out value);
        }

        // The number right-aligned in width characters.
        public static void PutValueToString(long value, int width, out string text)
        {
            text = value.ToString().PadLeft(width);
        }
    }
}
