namespace VeldaTro.Scotland.Portable.Library
{
    public class InputGeneral
    {
        // FNV-1a over the characters of the text. It is stored in the shared index and compared
        // by other users, so it must give the same number in every process and on every machine,
        // which string.GetHashCode does not.
        public static int SimpleHash(string strText)
        {
            unchecked
            {
                uint uHash = 2166136261;
                foreach (char c in strText)
                {
                    uHash = (uHash ^ c) * 16777619;
                }
                return (int)uHash;
            }
        }
    }
}
