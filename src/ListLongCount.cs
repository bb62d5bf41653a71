using System.Collections.Generic;

namespace VeldaTro.Scotland.Portable.Library
{
    // One field of a fixed-format record: the 1-based start column in Identifier and the width in
    // Count; a negative Count gives the same width, its sign marks the kind of field.
    public class ListLongCount
    {
        public long Identifier { get; set; }
        public long Count { get; set; }
    }

    public class ListLongCountCollection : List<ListLongCount>
    {
    }
}
