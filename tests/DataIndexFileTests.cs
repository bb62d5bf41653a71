/*
 * Round-trips the index front and the index slot through their byte forms. Each field is set to a
 * value that needs its full width, such as longs above the int range and a negative hash, so a
 * wrong offset or width shows as a mismatch after reading back. The lock areas that follow the
 * values must come out zero.
 */
using System.Linq;
using VeldaTro.Scotland.Portable.Library;
using Xunit;

namespace VeldaTro.Scotland.Portable.Library.Tests
{
    public class DataIndexFileTests
    {
        [Fact]
        public void FrontGivesBackEveryValueFromItsFirst56BytesAndZeroLockAreas()
        {
            StructDataIndexFront sdif = new StructDataIndexFront
            {
                Version = 2,
                HashHeader = -123456789,
                SequenceWholeIndex = 5000000000L,
                SequenceAnyChange = 77,
                Slots = 12,
                Idfe = InputDataFileEncoding.Unicode,
                Idft = InputDataFileType.ASC
            };
            byte[] asBytes = sdif.ToBytesAll();
            Assert.Equal(64, asBytes.Length);
            Assert.True(asBytes.Skip(56).All(b => b == 0));
            // Little-endian, as every user must read it.
            Assert.Equal(new byte[] { 2, 0, 0, 0 }, asBytes.Take(4).ToArray());

            StructDataIndexFront sdifRead = new StructDataIndexFront();
            // Passing only the first 56 bytes shows that FromBytesInfo reads nothing beyond them.
            // Struct equality then compares every field.
            sdifRead.FromBytesInfo(asBytes.Take(56).ToArray());
            Assert.Equal(sdif, sdifRead);
        }

        [Fact]
        public void SlotGivesBackEveryValueFromItsFirst28BytesAndZeroLockArea()
        {
            // Both longs are above the int range, so they come back whole only if all eight bytes
            // of each are written and read.
            StructDataIndexSlot sdis = new StructDataIndexSlot
            {
                SerialNumber = 9000000001L,
                AddressInData = 4000000123L,
                ByteLength = 42,
                SlotSequence = 3,
                SlotNumber = 17
            };
            byte[] asBytes = sdis.ToBytesAll();
            Assert.Equal(32, asBytes.Length);
            Assert.True(asBytes.Skip(28).All(b => b == 0));

            StructDataIndexSlot sdisRead = new StructDataIndexSlot();
            sdisRead.FromBytesInfo(asBytes.Take(28).ToArray());
            Assert.Equal(sdis, sdisRead);
        }
    }
}
