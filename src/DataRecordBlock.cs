using System.Collections.Generic;
using System.IO;

namespace VeldaTro.Scotland.Controls
{
    public class SpreadFileDetails
    {
        public StreamWriter SwSpread { get; set; }
    }

    // The caller's record layout, as far as the tools use it.
    public class DataRecordBlock
    {
        public List<string> ColumnNames { get; set; } = new List<string>();
        public SpreadFileDetails sfd { get; set; } = new SpreadFileDetails();

        // The header line of a comma-separated data file: the column names joined by commas.
        public string OutputCSVHeaderToString()
        {
            return string.Join(",", ColumnNames);
        }
    }
}
