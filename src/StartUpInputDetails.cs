using System.Collections.Generic;
using System.IO;

namespace VeldaTro.Scotland.Portable.Library
{
    public enum DataInputWhereTo
    {
        TOFile,
        ToLocal
    }

    // XLSX is the comma-separated type (.csv); UTF8 is fixed format (.uni); ASC is fixed format
    // in the machine's code page (.asc).
    public enum InputDataFileType
    {
        UTF8,
        ASC,
        XLSX
    }

    public enum InputDataFileEncoding
    {
        Default,
        UTF8,
        Unicode
    }

    public class InputFileOptions
    {
        public DataInputWhereTo Diwt { get; set; }
        public string StrDataFileName { get; set; }
        public InputDataFileType Idft { get; set; }
        public InputDataFileEncoding Idfe { get; set; }
        public bool AllowChangeLocation { get; set; }
    }

    public class InputSessionDetails
    {
        public string StrUserName { get; set; }
    }

    public class InputWorkOptions
    {
        public InputFileOptions Ifo { get; set; } = new InputFileOptions();
        public InputSessionDetails Isd { get; set; } = new InputSessionDetails();
    }

    public class ProjectDetailsPortable
    {
        public string strStudyName { get; set; }
        // 1-based column and width of the serial in a fixed-format line.
        public int LocationSerial { get; set; }
        public int WidthSerial { get; set; }
    }

    // The session that the caller fills and every tool reads.
    public class StartUpInputDetails
    {
        public InputWorkOptions Iwo { get; set; } = new InputWorkOptions();
        public ProjectDetailsPortable Pdp { get; set; } = new ProjectDetailsPortable();
        public VeldaTro.Scotland.Library.ProgramSettings Ps { get; set; } = new VeldaTro.Scotland.Library.ProgramSettings();
        // The caller's DataRecordBlock; the tools cast it.
        public object Drb { get; set; }
        // The fixed-format layout of a record.
        public ListLongCountCollection Partsllcc { get; set; }

        public string StrInputDataFile { get; set; }
        public string StrInputIndexFile { get; set; }
        public FileStream FileStreamData { get; set; }
        public FileStream FileStreamIndex { get; set; }

        // Fields, not properties: the tools set their members in place.
        public StructDataIndexFront Sdif;
        public StructDataIndexSlot Sdis;

        public int HashHeader { get; set; }
        public long DataHeaderSize { get; set; }
        public long DataFileSizeNow { get; set; }
        public long UsedSpaceSizeNow { get; set; }
        public long WholeIndexFileLockedLength { get; set; }
        public long SequenceWholeLastRead { get; set; }
        public long IndexSequence { get; set; }
        public long SerialNumberInUse { get; set; }
        public long SerialNumberChanged { get; set; }
        public int SlotNumberInUse { get; set; }
        public int NumberOfKnownSlots { get; set; }
        public SortedDictionary<long, SerialNumberInManaged> SerialNumbersInManaged { get; set; }
    }
}
