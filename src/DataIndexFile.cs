using System;

namespace VeldaTro.Scotland.Portable.Library
{
    // The 64-byte front of the index file. Its values fill the first 56 bytes, little-endian;
    // bytes 56 to 59 are the front lock area and 60 to 63 the append lock area, always zero.
    public struct StructDataIndexFront
    {
        public int Version;
        public int HashHeader;
        public long SequenceWholeIndex;
        public long SequenceAnyChange;
        public int Slots;
        public InputDataFileEncoding Idfe;
        public InputDataFileType Idft;

        public byte[] ToBytesAll()
        {
            byte[] asBytes = new byte[64];
            Array.Copy(BitConverter.GetBytes(Version), 0, asBytes, 0, 4);
            Array.Copy(BitConverter.GetBytes(HashHeader), 0, asBytes, 4, 4);
            Array.Copy(BitConverter.GetBytes(SequenceWholeIndex), 0, asBytes, 8, 8);
            Array.Copy(BitConverter.GetBytes(SequenceAnyChange), 0, asBytes, 16, 8);
            Array.Copy(BitConverter.GetBytes(Slots), 0, asBytes, 24, 4);
            Array.Copy(BitConverter.GetBytes((int)Idfe), 0, asBytes, 28, 4);
            Array.Copy(BitConverter.GetBytes((int)Idft), 0, asBytes, 32, 4);
            return asBytes;
        }

        // Reads the values back from the first 56 bytes of the front.
        public void FromBytesInfo(byte[] asBytes)
        {
            Version = BitConverter.ToInt32(asBytes, 0);
            HashHeader = BitConverter.ToInt32(asBytes, 4);
            SequenceWholeIndex = BitConverter.ToInt64(asBytes, 8);
            SequenceAnyChange = BitConverter.ToInt64(asBytes, 16);
            Slots = BitConverter.ToInt32(asBytes, 24);
            Idfe = (InputDataFileEncoding)BitConverter.ToInt32(asBytes, 28);
            Idft = (InputDataFileType)BitConverter.ToInt32(asBytes, 32);
        }
    }

    // One 32-byte slot of the index, one per record: 28 bytes of values, little-endian, then the
    // slot's 4-byte lock area, always zero.
    public struct StructDataIndexSlot
    {
        public long SerialNumber;
        // 1-based, so that 0 means "not yet written".
        public long AddressInData;
        public int ByteLength;
        public int SlotSequence;
        public int SlotNumber;

        public byte[] ToBytesAll()
        {
            byte[] asBytes = new byte[32];
            Array.Copy(BitConverter.GetBytes(SerialNumber), 0, asBytes, 0, 8);
            Array.Copy(BitConverter.GetBytes(AddressInData), 0, asBytes, 8, 8);
            Array.Copy(BitConverter.GetBytes(ByteLength), 0, asBytes, 16, 4);
            Array.Copy(BitConverter.GetBytes(SlotSequence), 0, asBytes, 20, 4);
            Array.Copy(BitConverter.GetBytes(SlotNumber), 0, asBytes, 24, 4);
            return asBytes;
        }

        // Reads the values back from the first 28 bytes of the slot.
        public void FromBytesInfo(byte[] asBytes)
        {
            SerialNumber = BitConverter.ToInt64(asBytes, 0);
            AddressInData = BitConverter.ToInt64(asBytes, 8);
            ByteLength = BitConverter.ToInt32(asBytes, 16);
            SlotSequence = BitConverter.ToInt32(asBytes, 20);
            SlotNumber = BitConverter.ToInt32(asBytes, 24);
        }
    }

    // One serial of the shared data file as this user knows it.
    public class SerialNumberInManaged
    {
        public long SerialNumber { get; set; }
        public int SlotNumber { get; set; }
        public int SlotSequence { get; set; }
        public bool HasBeenFound { get; set; }
        public bool HasBeenRead { get; set; }
    }
}
