using System.IO;
using System.Text;

namespace VeldaTro.Scotland.Portable.Library
{
    public class CheckEncoding
    {
        // Tells the encoding of a data file from its first bytes: EF BB BF is UTF-8, FF FE is
        // UTF-16 little-endian, anything else (an empty file too) the machine's code page.
        public static void GetFileEncoding(string path, out int pageCode, out string details, out InputDataFileEncoding idfe)
        {
            byte[] asMark = new byte[3];
            int iRead;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                iRead = fs.Read(asMark, 0, 3);
            }
            idfe = InputDataFileEncoding.Default;
            if (iRead == 3 && asMark[0] == 0xEF && asMark[1] == 0xBB && asMark[2] == 0xBF)
            {
                idfe = InputDataFileEncoding.UTF8;
            }
            else if (iRead >= 2 && asMark[0] == 0xFF && asMark[1] == 0xFE)
            {
                idfe = InputDataFileEncoding.Unicode;
            }
            Encoding encodingUse = GetEncodingFromIdfe(idfe);
            pageCode = encodingUse.CodePage;
            details = encodingUse.EncodingName;
        }

        // Hands back the shared instances, which the tools compare with ==.
        public static Encoding GetEncodingFromIdfe(InputDataFileEncoding idfe)
        {
            if (idfe == InputDataFileEncoding.UTF8)
            {
                return Encoding.UTF8;
            }
            if (idfe == InputDataFileEncoding.Unicode)
            {
                return Encoding.Unicode;
            }
            return Encoding.Default;
        }

        // True when bytes 0 to index end on a whole character. A decoder that is not flushed
        // holds back the bytes of an unfinished character, so it then counts fewer characters
        // than a whole decode, which turns those bytes into a replacement character.
        public static bool IsOKAsLastByte(Encoding encodingUse, byte[] bytes, int index)
        {
            Decoder decoder = encodingUse.GetDecoder();
            return decoder.GetCharCount(bytes, 0, index + 1, false) == encodingUse.GetCharCount(bytes, 0, index + 1);
        }
    }
}
