/*
 * Checks reading and writing of a line's serial for comma-separated lines and for fixed-format
 * lines of either type, where the serial sits at a 1-based column with a width. Every session sets
 * SerialNumberChanged to 7, which is the value PutSerialToLine is seen to write.
 */
using VeldaTro.Scotland.Portable.Library;
using Xunit;

namespace VeldaTro.Scotland.Portable.Library.Tests
{
    public class SerialInLineTests
    {
        private static StartUpInputDetails Session(InputDataFileType idft, int iLocation, int iWidth)
        {
            StartUpInputDetails suid = new StartUpInputDetails();
            suid.Iwo.Ifo.Idft = idft;
            suid.Pdp.LocationSerial = iLocation;
            suid.Pdp.WidthSerial = iWidth;
            suid.SerialNumberChanged = 7;
            return suid;
        }

        [Fact]
        public void CommaSeparatedSerialIsTheFirstPositiveColumn()
        {
            StartUpInputDetails suid = Session(InputDataFileType.XLSX, 0, 0);
            Assert.Equal(103, InputManagedTools.GetSerialFromLine(suid, "103,Ann,30"));
            Assert.Equal(104, InputManagedTools.GetSerialFromLine(suid, "104"));
            Assert.Equal(0, InputManagedTools.GetSerialFromLine(suid, "abc,Ann"));
            // A first column that holds no number, or is empty, gives 0.
            Assert.Equal(0, InputManagedTools.GetSerialFromLine(suid, ",Ann"));

            Assert.Equal("7,Ann,30", InputManagedTools.PutSerialToLine(suid, "103,Ann,30"));
            Assert.Equal("7", InputManagedTools.PutSerialToLine(suid, "103"));
        }

        [Fact]
        public void FixedFormatSerialIsReadAndWrittenInItsColumns()
        {
            StartUpInputDetails suid = Session(InputDataFileType.UTF8, 3, 4);
            // Column 3, width 4, covers " 102" in "AB 102XYZ", which trims to 102.
            Assert.Equal(102, InputManagedTools.GetSerialFromLine(suid, "AB 102XYZ"));
            // A field cut by the end of the line is read as far as it goes.
            Assert.Equal(10, InputManagedTools.GetSerialFromLine(suid, "AB 10"));
            Assert.Equal(0, InputManagedTools.GetSerialFromLine(suid, "AB"));
            // The 7 is right-aligned in the four-character field as "   7" in place of " 102", and
            // the rest of the line is left as it was.
            Assert.Equal("AB   7XYZ", InputManagedTools.PutSerialToLine(suid, "AB 102XYZ"));

            suid = Session(InputDataFileType.ASC, 1, 3);
            Assert.Equal(42, InputManagedTools.GetSerialFromLine(suid, " 42Bob"));
            // Column 1, width 3, covers " 42". Writing 7 gives "  7" in its place, before "Bob".
            Assert.Equal("  7Bob", InputManagedTools.PutSerialToLine(suid, " 42Bob"));
        }
    }
}
