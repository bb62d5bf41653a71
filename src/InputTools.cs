using System.IO;
using System.Text;
using VeldaTro.Scotland.Controls;

namespace VeldaTro.Scotland.Portable.Library
{
    public class InputTools
    {
        // Makes the new, empty data file of the session's type. The comma-separated type gets a
        // UTF-8 writer with its byte-order mark and the header line; the writer is left open in
        // the DataRecordBlock for the caller to close. A failure throws to the caller.
        public static bool CreateNewDataFile(StartUpInputDetails suid, string path)
        {
            if (suid.Iwo.Ifo.Idft == InputDataFileType.XLSX)
            {
                DataRecordBlock drb = (DataRecordBlock)suid.Drb;
                drb.sfd.SwSpread = new StreamWriter(path, false, new UTF8Encoding(true));
                // ReadLineFromDataManaged ends a line at CR LF.
                drb.sfd.SwSpread.Write(drb.OutputCSVHeaderToString() + "\r\n");
                drb.sfd.SwSpread.Flush();
            }
            else if (suid.Iwo.Ifo.Idft == InputDataFileType.UTF8)
            {
                File.WriteAllBytes(path, Encoding.UTF8.GetPreamble());
            }
            else
            {
                File.WriteAllBytes(path, new byte[0]);
            }
            return true;
        }
    }
}
