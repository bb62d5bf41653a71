/*
 * Tests how data files are made and how their encoding is found, in a temporary folder of their
 * own. Each new data file type is created and its encoding is told from its leading bytes. A
 * UTF-16 file is recognised and mapped to the shared Encoding.Unicode instance. The
 * whole-character check is tried on a two-byte UTF-8 character. xUnit builds a new instance for
 * each test, so the constructor makes a fresh folder and Dispose deletes it with its contents.
 */
using System;
using System.IO;
using System.Text;
using VeldaTro.Scotland.Controls;
using VeldaTro.Scotland.Portable.Library;
using Xunit;

namespace VeldaTro.Scotland.Portable.Library.Tests
{
    public class DataFileTests : IDisposable
    {
        private readonly string strFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public DataFileTests()
        {
            Directory.CreateDirectory(strFolder);
        }

        public void Dispose()
        {
            Directory.Delete(strFolder, true);
        }

        /// <summary>
        /// Creates a file of the given type with a three-column header and closes the writer that
        /// only the comma-separated type leaves open, so that reading the whole file is not blocked
        /// by that handle. It then gives back the encoding found, with the file's bytes for the
        /// caller to check.
        /// </summary>
        private InputDataFileEncoding EncodingOfNewFile(InputDataFileType idft, string strName, out byte[] asBytes)
        {
            StartUpInputDetails suid = new StartUpInputDetails();
            suid.Iwo.Ifo.Idft = idft;
            DataRecordBlock drb = new DataRecordBlock();
            drb.ColumnNames.AddRange(new[] { "Serial", "Name", "Age" });
            suid.Drb = drb;
            string strPath = Path.Combine(strFolder, strName);
            Assert.True(InputTools.CreateNewDataFile(suid, strPath));
            if (drb.sfd.SwSpread != null)
            {
                drb.sfd.SwSpread.Close();
            }
            asBytes = File.ReadAllBytes(strPath);
            int iPageCode;
            string strDetails;
            InputDataFileEncoding idfe;
            CheckEncoding.GetFileEncoding(strPath, out iPageCode, out strDetails, out idfe);
            return idfe;
        }

        [Fact]
        public void NewDataFileOfEachTypeIsFoundInItsEncoding()
        {
            byte[] asBytes;
            // The comma-separated file is the mark EF BB BF, then the header and CR LF, so it is
            // found as UTF-8.
            Assert.Equal(InputDataFileEncoding.UTF8, EncodingOfNewFile(InputDataFileType.XLSX, "s.csv", out asBytes));
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { asBytes[0], asBytes[1], asBytes[2] });
            Assert.Equal("Serial,Name,Age\r\n", Encoding.UTF8.GetString(asBytes, 3, asBytes.Length - 3));

            // The fixed UTF-8 file holds only its three-byte mark.
            Assert.Equal(InputDataFileEncoding.UTF8, EncodingOfNewFile(InputDataFileType.UTF8, "s.uni", out asBytes));
            Assert.Equal(3, asBytes.Length);

            // The code-page file is empty, so fewer than two bytes are read and the encoding stays
            // Default.
            Assert.Equal(InputDataFileEncoding.Default, EncodingOfNewFile(InputDataFileType.ASC, "s.asc", out asBytes));
            Assert.Empty(asBytes);
        }

        [Fact]
        public void Utf16FileIsFoundAsUnicodeWithTheSharedEncoding()
        {
            string strPath = Path.Combine(strFolder, "w.uni");
            File.WriteAllText(strPath, "  101 Ann\r\n", Encoding.Unicode);
            int iPageCode;
            string strDetails;
            InputDataFileEncoding idfe;
            CheckEncoding.GetFileEncoding(strPath, out iPageCode, out strDetails, out idfe);
            Assert.Equal(InputDataFileEncoding.Unicode, idfe);
            Assert.Equal(Encoding.Unicode.CodePage, iPageCode);
            // The tools compare encodings with ==.
            Assert.Same(Encoding.Unicode, CheckEncoding.GetEncodingFromIdfe(idfe));
        }

        [Fact]
        public void LastByteIsOKOnlyAtTheEndOfAWholeCharacter()
        {
            // "aé": 'a' then the two bytes C3 A9.
            byte[] asBytes = Encoding.UTF8.GetBytes("a\u00e9");
            Assert.True(CheckEncoding.IsOKAsLastByte(Encoding.UTF8, asBytes, 0));
            // Bytes 0 to 1 are 'a' and C3. The unflushed decoder holds C3 back and counts 1
            // character, while a whole decode counts 2 ('a' and a replacement), so the check is
            // false.
            Assert.False(CheckEncoding.IsOKAsLastByte(Encoding.UTF8, asBytes, 1));
            Assert.True(CheckEncoding.IsOKAsLastByte(Encoding.UTF8, asBytes, 2));
        }
    }
}
