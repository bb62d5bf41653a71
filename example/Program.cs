using System;
using System.Linq;
using VeldaTro.Scotland.Controls;
using VeldaTro.Scotland.Portable.Library;

namespace VeldaTro.Scotland.Portable.Example
{
    // A caller of the tools: one user's session on a shared comma-separated data file in the
    // current folder. The tools show WPF dialogs, so this runs on Windows.
    public class Program
    {
        [STAThread]
        public static int Main()
        {
            StartUpInputDetails suid = new StartUpInputDetails();
            suid.Iwo.Ifo.Diwt = DataInputWhereTo.ToLocal;
            suid.Iwo.Ifo.Idft = InputDataFileType.XLSX;
            suid.Iwo.Isd.StrUserName = "shared";
            suid.Pdp.strStudyName = "survey";
            DataRecordBlock drb = new DataRecordBlock();
            drb.ColumnNames.AddRange(new[] { "Serial", "Name", "Age" });
            suid.Drb = drb;

            if (!InputManagedTools.OpenManagedDataFiles(suid, Environment.CurrentDirectory)
                || !InputManagedTools.CheckIntegrityOfIndexFile(suid)
                || !InputManagedTools.ReadWholeDataIndexFile(suid))
            {
                return 1;
            }

            // Two new records, numbered after the highest serial in the file.
            long lFirst = suid.SerialNumbersInManaged.Keys.DefaultIfEmpty(100).Max() + 1;
            string[] astrRest = { ",Ann,30", ",Bob,41" };
            for (int i = 0; i < astrRest.Length; i++)
            {
                suid.SerialNumberInUse = lFirst + i;
                if (!InputManagedTools.AddSlotToDataIndexFile(suid)
                    || !InputManagedTools.AddNewRecordToDataManaged(suid, suid.SerialNumberInUse + astrRest[i]))
                {
                    return 1;
                }
            }
            InputManagedTools.UpdateAddedToDataIndexFile(suid);

            // The first of them found by its serial, locked, read and updated.
            SerialNumberInManaged sim = suid.SerialNumbersInManaged[lFirst];
            suid.SerialNumberInUse = lFirst;
            suid.SlotNumberInUse = sim.SlotNumber;
            string strRecord;
            if (!InputManagedTools.DataIndexFileSlotLock(suid)
                || !InputManagedTools.DataIndexFileSlotRead(suid)
                || !InputManagedTools.ReadRecordFromManagedData(suid, out strRecord))
            {
                return 1;
            }
            Console.WriteLine(strRecord);
            InputManagedTools.UpdateRecordInDataManaged(suid, lFirst + ",Ann Longname,31", lFirst);

            InputManagedTools.DataIndexReport(suid);
            InputManagedTools.CloseManagedDataFiles(suid);
            return 0;
        }
    }
}
