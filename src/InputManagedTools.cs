/*
 * Keeps a shared data file of one record per line, either fixed-format text or comma-separated
 * rows with a header, together with a binary index beside it. The index is a 64-byte front block
 * followed by one 32-byte slot per record, holding its serial, 1-based byte address, length and
 * change sequence. OpenManagedDataFiles opens both files and builds the index by scanning the data
 * when needed. Readers load slots into the serial map, and writers take byte-range locks in the
 * index before changing either file. New or outgrown records are appended at the end, while one
 * that still fits is rewritten in place. All state lives in the passed StartUpInputDetails.
 */
using DocumentFormat.OpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using VeldaTro.Scotland.Library;
using Microsoft.Win32;
using VeldaTro.Scotland.Controls;

namespace VeldaTro.Scotland.Portable.Library
{
    // General use tools for input and output of data
    public class InputManagedTools
    {
        /// <summary>
        /// Returns true with FileStreamData and FileStreamIndex both open for shared read and
        /// write. It returns false when the user cancels the chooser or declines creation, or when
        /// creation, the header check or the index build fails; an exception shows its message
        /// first. On the failure paths after the data stream is opened, that stream stays open in
        /// FileStreamData until CloseManagedDataFiles is called.
        /// </summary>
        public static bool OpenManagedDataFiles(StartUpInputDetails suid, string strFolder)
        {
            try
            {
                // collect inputs for checking
                string strDataFileToUse;
                strDataFileToUse = "";
                // TOFile uses the configured name as it stands. ToLocal builds StudyName_UserName
                // plus an extension chosen by file type inside strFolder; for example study A,
                // user B and the CSV branch give strFolder\A_B.csv. Any other target leaves the
                // name empty.
                if (suid.Iwo.Ifo.Diwt == DataInputWhereTo.TOFile)
                {
                    strDataFileToUse = suid.Iwo.Ifo.StrDataFileName;
                }
                else if (suid.Iwo.Ifo.Diwt == DataInputWhereTo.ToLocal)
                {
                   string strDefaultExtension;
                    // Every type other than UTF8 and ASC, the XLSX type included, gets .csv. This
                    // is the same mapping the chooser filter uses in ChooseManagedDataFiles.
                    if (suid.Iwo.Ifo.Idft == InputDataFileType.UTF8)
                    {
                        strDefaultExtension = ".uni";
                    }
                    else if (suid.Iwo.Ifo.Idft == InputDataFileType.ASC)
                    {
                        strDefaultExtension = ".asc";
                    }
                    else
                    {
                        strDefaultExtension = ".csv";
                    }
                    string strBase = suid.Pdp.strStudyName + "_"+suid.Iwo.Isd.StrUserName;
                    strDataFileToUse = strBase + strDefaultExtension;
                    strDataFileToUse = Path.Combine(strFolder, strDataFileToUse);
                }

                // When relocation is allowed, the proposed name only seeds the dialog. A cancel
                // there ends the open with false and no error message.
                if (suid.Iwo.Ifo.AllowChangeLocation)
                {
                    if (ChooseManagedDataFiles(suid, ref strDataFileToUse) == false)
                    {
                        return false;
                    }
                }
                suid.StrInputDataFile = strDataFileToUse;
                
                // A missing file is created only after the user answers Yes. Because the chooser
                // does not require an existing file, a new name typed there reaches this point and
                // becomes a new data file.
                if (!File.Exists(suid.StrInputDataFile))
                {
                    if(MessageBox.Show(suid.StrInputDataFile + Environment.NewLine + AllTexts.QUE_File_Create, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                    if (!InputTools.CreateNewDataFile(suid, suid.StrInputDataFile))
                    {
                        return false;
                    }
                    // For XLSX, the writer held by the record block is closed after creation,
                    // before the same file is opened again below as a shared FileStream.
                    if(suid.Iwo.Ifo.Idft == InputDataFileType.XLSX)
                    {
                        ((DataRecordBlock)suid.Drb).sfd.SwSpread.Close();
                    }
                }

                int iPageCode;
                string strPageSetupDetails;
                InputDataFileEncoding idfe;
                // The encoding detected from the file's bytes replaces the configured one, so
                // later reads and writes decode with what the file holds. The page code and page
                // setup outputs are not used here.
                CheckEncoding.GetFileEncoding(suid.StrInputDataFile, out iPageCode, out strPageSetupDetails, out idfe);
                suid.Iwo.Ifo.Idfe = idfe;
                // FileShare.ReadWrite lets other instances open the same data file. Coordination
                // between them rests on the byte-range locks taken in the index file, not on this
                // share mode.
                suid.FileStreamData = new FileStream(suid.StrInputDataFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                if (suid.Iwo.Ifo.Idft == InputDataFileType.XLSX)
                {
                    // Only XLSX data has a header row to validate. The check also sets
                    // DataHeaderSize and HashHeader, which BuildDataIndexFile and
                    // CheckIntegrityOfIndexFile read.
                    if(!CheckIntegrityOfDataHeader(suid))
                    {
                        return false;
                    }
                }

                // The index name keeps the data extension, lower-cased, and appends _index to it;
                // for example A_B.CSV becomes A_B.csv_index in the same folder.
                suid.StrInputIndexFile = Path.ChangeExtension(strDataFileToUse, Path.GetExtension(strDataFileToUse).ToLower() + "_index");

                bool boolInputIndexFileNew = true;
                if (File.Exists(suid.StrInputIndexFile))
                {
                    boolInputIndexFileNew = false;
                    FileInfo fiIndex = new FileInfo(suid.StrInputIndexFile);
                    // An index shorter than the 64-byte front that DataIndexFileFrontWrite writes
                    // cannot hold a valid front, so it is rebuilt as if it were absent.
                    if (fiIndex.Length < 64)
                    {
                        boolInputIndexFileNew = true;
                    }
                }
                if(boolInputIndexFileNew)
                {
                    // With creating=true the index is truncated or created, filled by a scan, and
                    // left reopened for shared use.
                    if (!BuildDataIndexFile(suid, true))
                    {
                        return false;
                    }
                    MessageBox.Show(AllTexts.INF_File_Created + Environment.NewLine + suid.StrInputIndexFile, AllTexts.INF_Banner_Information, MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reading the new index fills SerialNumbersInManaged and sets
                    // SequenceWholeLastRead. DataIndexFileFrontLockAndRead later compares that
                    // value to notice a rebuild made elsewhere.
                    ReadWholeDataIndexFile(suid);
                }
                else
                {
                    // A new index is left open, shared, by BuildDataIndexFile.
                    suid.FileStreamIndex = new FileStream(suid.StrInputIndexFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
                // On the existing-index path nothing has been read from the index yet, so Sdif and
                // SerialNumbersInManaged still hold what they held before this call.
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // An exception shows its own message and then falls through to this general failure
            // message, so the user sees two boxes.
            MessageBox.Show("Opening files problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // close the files being used for custom entry
        public static bool CloseManagedDataFiles(StartUpInputDetails suid)
        {
            // Each stream is closed with any error ignored and its field is then set to null. A
            // second call therefore does nothing, and the front unlock methods return false
            // instead of touching a closed stream.
            if (suid.FileStreamData != null)
            {
                try
                {
                    suid.FileStreamData.Close();
                }
                catch
                {
                    ;
                }
                suid.FileStreamData = null;
            }
            if (suid.FileStreamIndex != null)
            {
                try
                {
                    suid.FileStreamIndex.Close();
                }
                catch
                {
                    ;
                }
                suid.FileStreamIndex = null;
            }

          // Always returns true; failures while closing are not reported.
          return true;
        }

        /// <summary>
        /// Shows an open-file dialog seeded with the folder and name in strFileToUse, and replaces
        /// strFileToUse with the chosen path only when the user confirms. A cancel returns false
        /// without a message, while an exception shows two messages. CheckFileExists is false, so a
        /// name for a file that does not yet exist is accepted, and OpenManagedDataFiles then
        /// offers to create it.
        /// </summary>
        public static bool ChooseManagedDataFiles(StartUpInputDetails suid, ref string strFileToUse)
        {
            try
            {
                OpenFileDialog sdOpenFile = new OpenFileDialog
                {
                    Title = AllTexts.INF_Open_Data,
                    InitialDirectory = Path.GetDirectoryName(strFileToUse),
                    FileName = Path.GetFileName(strFileToUse),
                    AddExtension = true,
                    CheckFileExists = false,
                    CheckPathExists = true,
                    ValidateNames = true,
                    RestoreDirectory = true
                };

                // The filter offers one extension per file type, the same mapping
                // OpenManagedDataFiles uses for its default name; XLSX falls into the csv branch.
                if (suid.Iwo.Ifo.Idft == InputDataFileType.UTF8)
                {
                    sdOpenFile.DefaultExt = "uni";
                    sdOpenFile.Filter = "Fixed format data (UTF8)|*.uni";
                }
                else if (suid.Iwo.Ifo.Idft == InputDataFileType.ASC)
                {
                    sdOpenFile.DefaultExt = "asc";
                    sdOpenFile.Filter = "fixed format data (MBCS)|*.asc";
                }
                else
                {
                    sdOpenFile.DefaultExt = "csv";
                    sdOpenFile.Filter = "Comma separated value data|*.csv";
                }

                bool? bRet = sdOpenFile.ShowDialog();
                // ShowDialog returns a nullable bool, and both null and false count as a cancel.
                if (bRet != true)
                {
                    return false;
                }
                strFileToUse = sdOpenFile.FileName;
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Choosing files problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Reads the first line of the data file, records where the rows after it begin, and checks
        /// that the line matches the header the record block would write. FileStreamData must be
        /// open and Idfe already set from the file. The comparison trims both sides and ignores
        /// case, so "Serial,Name" matches " serial,NAME ". On success HashHeader holds the hash of
        /// the upper-cased generated header, which CheckIntegrityOfIndexFile compares with the hash
        /// stored in the index front.
        /// </summary>
        public static bool CheckIntegrityOfDataHeader(StartUpInputDetails suid)
        {
            try
            {
                // Skips the byte-order mark before the header row: 3 bytes for UTF-8, 2 for
                // Unicode, none otherwise. The header size is then the position after that row,
                // mark included.
                suid.FileStreamData.Position = suid.Iwo.Ifo.Idfe == InputDataFileEncoding.UTF8 ? 3 : (suid.Iwo.Ifo.Idfe == InputDataFileEncoding.Unicode ? 2 : 0);
                bool lastLine;
                string strLine;
                if (!ReadLineFromDataManaged(suid, out lastLine, out strLine))
                {
                    return false;
                }
                suid.DataHeaderSize = suid.FileStreamData.Position;

                if (strLine == null)
                {
                    MessageBox.Show(suid.StrInputDataFile + Environment.NewLine + AllTexts.ERR_File_Empty, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                string strHeader = ((DataRecordBlock)suid.Drb).OutputCSVHeaderToString();
                if (0 != string.Compare(strLine.Trim(), strHeader.Trim(), true))
                {
                    MessageBox.Show(suid.StrInputDataFile + Environment.NewLine + AllTexts.ERR_File_Header, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // The hash is taken from the generated header, not from the file's line, so the
                // spacing and case differences accepted above do not change it.
                suid.HashHeader = InputGeneral.SimpleHash(strHeader.ToUpper());
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Checking header problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Compares the index front with the open data file and rebuilds the index under a
        /// whole-file lock when they no longer agree. The checks run in this order: encoding, file
        /// type, format version, data size and header hash. An encoding mismatch only adopts the
        /// index's encoding. Each later mismatch shows its reason, calls BuildDataIndexFile(suid,
        /// false) and rereads the whole index. Both streams must be open and, for XLSX, HashHeader
        /// must already be set by CheckIntegrityOfDataHeader.
        /// </summary>
        public static bool CheckIntegrityOfIndexFile(StartUpInputDetails suid)
        {
            try
            {
                if (!DataIndexFileFrontRead(suid))
                {
                    return false;
                }
                // The encoding recorded in the index wins over the one detected from the data
                // bytes, and the user is told which encoding is now in use.
                if (suid.Iwo.Ifo.Idfe != suid.Sdif.Idfe)
                {
                    suid.Iwo.Ifo.Idfe = suid.Sdif.Idfe;
                    MessageBox.Show(AllTexts.INF_Encoding_Use + ": " + suid.Iwo.Ifo.Idfe.ToString(), AllTexts.INF_Banner_Information, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                if (suid.Iwo.Ifo.Idft != suid.Sdif.Idft)
                {
                    MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + "(file type) " + AllTexts.ERR_Index_Problem, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                    if (!BuildDataIndexFile(suid, false))
                    {
                        return false;
                    }
                    ReadWholeDataIndexFile(suid);
                }
                // Only format version 2, the version BuildDataIndexFile writes, is accepted.
                if (suid.Sdif.Version != 2)
                {
                    MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + "(version) " + AllTexts.ERR_Index_Problem, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                    if (!BuildDataIndexFile(suid, false))
                    {
                        return false;
                    }
                    ReadWholeDataIndexFile(suid);
                }
                // A size recorded in suid that is larger than the file on disk means data has been
                // cut off, so stored addresses may point past the end. A file that has grown is
                // accepted, since records are added at the end.
                if (suid.DataFileSizeNow > suid.FileStreamData.Length)
                {
                    MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + "(size) " + AllTexts.ERR_Index_Problem, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                    if (!BuildDataIndexFile(suid, false))
                    {
                        return false;
                    }
                    ReadWholeDataIndexFile(suid);
                }

                // A different header hash means the index was built against another header, so the
                // slots are rebuilt from the current file.
                if (suid.Sdif.HashHeader != suid.HashHeader)
                {
                    MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + "(header) " + AllTexts.ERR_Index_Problem, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                    if (!BuildDataIndexFile(suid, false))
                    {
                        return false;
                    }
                    ReadWholeDataIndexFile(suid);
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Checking index integrity problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Rebuilds SerialNumbersInManaged from scratch by reading the front and every slot from 1
        /// to Slots. Slots with serial 0 are empty and skipped. When a serial appears in more than
        /// one slot, the later slot wins and the serial is listed to the user. Used space is the
        /// sum of ByteLength over the non-empty slots. The first slot that cannot be read returns
        /// false, leaving the map partly filled and NumberOfKnownSlots unchanged.
        /// </summary>
        public static bool ReadWholeDataIndexFile(StartUpInputDetails suid)
        {
            try
            {
                if (!DataIndexFileFrontRead(suid))
                {
                    return false;
                }
                suid.SerialNumbersInManaged = new SortedDictionary<long, SerialNumberInManaged>();

                // Remembering the whole-index sequence lets DataIndexFileFrontLockAndRead notice
                // when a rebuild has raised it and reload before changing anything.
                suid.SequenceWholeLastRead = suid.Sdif.SequenceWholeIndex;
                StringBuilder sbDups = new StringBuilder();
                suid.UsedSpaceSizeNow = 0;
                for (int i = 1; i <= suid.Sdif.Slots; i++)
                {
                    // DataIndexFileSlotRead reads the slot named by SlotNumberInUse into
                    // suid.Sdis, so this field is the loop's input to it.
                    suid.SlotNumberInUse = i;
                    if (DataIndexFileSlotRead(suid))
                    {
                        if (suid.Sdis.SerialNumber != 0)
                        {
                            SerialNumberInManaged sim = new SerialNumberInManaged();
                            sim.SerialNumber = suid.Sdis.SerialNumber;
                            sim.SlotNumber = i;
                            // Example: serial 1001 found in slots 4 and 9 ends up mapped to slot
                            // 9, and 1001 appears in the duplicate message once for each repeat.
                            if (suid.SerialNumbersInManaged.ContainsKey(suid.Sdis.SerialNumber))
                            {
                                suid.SerialNumbersInManaged[suid.Sdis.SerialNumber].SlotNumber = i;
                                sbDups.Append(suid.Sdis.SerialNumber.ToString() + " ");
                            }
                            else
                            {
                                suid.SerialNumbersInManaged.Add(suid.Sdis.SerialNumber, sim);
                            }
                            suid.UsedSpaceSizeNow += suid.Sdis.ByteLength;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                // NumberOfKnownSlots marks where UpdateAddedToDataIndexFile starts looking for
                // slots appended later.
                suid.NumberOfKnownSlots = suid.Sdif.Slots;
                if (sbDups.Length > 0)
                {
                    MessageBox.Show(sbDups.ToString() + Environment.NewLine + AllTexts.INF_Serial_Duplicate, AllTexts.INF_Banner_Information, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Reading whole index file problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        /// <summary>
        /// Brings the existing map in line with the index without discarding unchanged entries. It
        /// marks every entry unfound, rescans all slots, then removes the entries that no slot
        /// claims. An entry whose slot sequence differs from the one held has HasBeenRead set to
        /// false, and new serials are added with their sequence and marked found. Unlike
        /// ReadWholeDataIndexFile, a slot that cannot be read is skipped rather than ending the
        /// scan, and duplicates are not reported.
        /// </summary>
        public static bool UpdateWholeDataIndexFile(StartUpInputDetails suid)
        {
            try
            {
                List<long> lstRemove = new List<long>();
                if (!DataIndexFileFrontRead(suid))
                {
                    return false;
                }

                // This is the mark step: any entry still unfound after the scan belongs to a
                // serial that no slot holds any more.
                foreach (SerialNumberInManaged sim in suid.SerialNumbersInManaged.Values)
                {
                    sim.HasBeenFound = false;
                }
                suid.UsedSpaceSizeNow = 0;

                // Example: the map holds 1001 and 1002 and the slots now hold 1002 and 1003. After
                // the scan, 1003 is added, 1002 stays, and 1001 is removed and listed as deleted.
                for (int i = 1; i <= suid.Sdif.Slots; i++)
                {
                    suid.SlotNumberInUse = i;
                    if (DataIndexFileSlotRead(suid))
                    {
                        if (suid.Sdis.SerialNumber == 0)
                        {
                            continue;
                        }
                        if (suid.SerialNumbersInManaged.ContainsKey(suid.Sdis.SerialNumber))
                        {
                            SerialNumberInManaged sim = suid.SerialNumbersInManaged[suid.Sdis.SerialNumber];
                            sim.SlotNumber = i;
                            sim.HasBeenFound = true;
                            if (suid.Sdis.SlotSequence != sim.SlotSequence)
                            {
                                sim.HasBeenRead = false;
                            }
                        }
                        else
                        {
                            SerialNumberInManaged sim = new SerialNumberInManaged();
                            sim.SerialNumber = suid.Sdis.SerialNumber;
                            sim.SlotNumber = i;
                            sim.SlotSequence = suid.Sdis.SlotSequence;
                            sim.HasBeenFound = true;
                            suid.SerialNumbersInManaged.Add(suid.Sdis.SerialNumber, sim);
                        }
                        suid.UsedSpaceSizeNow += suid.Sdis.ByteLength;
                    }
                }
                suid.NumberOfKnownSlots = suid.Sdif.Slots;
                foreach (SerialNumberInManaged sim in suid.SerialNumbersInManaged.Values)
                {
                    if (!sim.HasBeenFound)
                    {
                        lstRemove.Add(sim.SerialNumber);
                    }
                }
                // Removal happens after the scan, because entries cannot be removed from a
                // SortedDictionary while its Values are being enumerated.
                if (lstRemove.Count > 0)
                {
                    StringBuilder sbRemoved = new StringBuilder();
                    foreach (long lr in lstRemove)
                    {
                        sbRemoved.Append(lr.ToString() + " ");
                        suid.SerialNumbersInManaged.Remove(lr);
                    }
                    MessageBox.Show(sbRemoved.ToString() + Environment.NewLine + AllTexts.INF_Serial_Deleted, AllTexts.INF_Banner_Information, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Updating whole index file problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Reads only the slots appended since the last scan, from NumberOfKnownSlots + 1 up to the
        /// Slots value in the front. Example: 10 known slots and a front showing 12 means slots 11
        /// and 12 are read, and NumberOfKnownSlots is then set to 12. Removals are not marked,
        /// UsedSpaceSizeNow is not changed, and a slot that fails to read is skipped.
        /// </summary>
        public static bool UpdateAddedToDataIndexFile(StartUpInputDetails suid)
        {
            try
            {
                if (!DataIndexFileFrontRead(suid))
                {
                    return false;
                }

                if (suid.Sdif.Slots <= suid.NumberOfKnownSlots)
                {
                    return true;  // no new records
                }

                // there are definitely new records
                for (int i = suid.NumberOfKnownSlots + 1; i <= suid.Sdif.Slots; i++)
                {
                    suid.SlotNumberInUse = i;
                    if (DataIndexFileSlotRead(suid))
                    {
                        if (suid.Sdis.SerialNumber == 0)
                        {
                            continue;
                        }
                        // A serial already in the map is pointed at this newer slot, and a changed
                        // SlotSequence sets HasBeenRead to false.
                        if (suid.SerialNumbersInManaged.ContainsKey(suid.Sdis.SerialNumber))
                        {
                            SerialNumberInManaged sim = suid.SerialNumbersInManaged[suid.Sdis.SerialNumber];
                            sim.SlotNumber = i;
                            sim.HasBeenFound = true;
                            if (suid.Sdis.SlotSequence != sim.SlotSequence)
                            {
                                sim.HasBeenRead = false;
                            }
                        }
                        else
                        {
                            SerialNumberInManaged sim = new SerialNumberInManaged();
                            sim.SerialNumber = suid.Sdis.SerialNumber;
                            sim.SlotNumber = i;
                            sim.SlotSequence = suid.Sdis.SlotSequence;
                            suid.SerialNumbersInManaged.Add(suid.Sdis.SerialNumber, sim);
                        }
                    }
                }
                suid.NumberOfKnownSlots = suid.Sdif.Slots;
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Check for new records problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        public bool CheckFirstIndexSlot(StartUpInputDetails suid)
        {
            try
            {
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }
        /// <summary>
        /// Scans the data file line by line and writes a fresh index: a front block plus one slot
        /// per non-blank record, numbered from 1 in file order. With creating true, the index file
        /// is recreated and reopened shared at the end. With false, the existing stream is held
        /// under a whole-file lock for the scan and unlocked afterwards. Records without a positive
        /// serial, and repeats of a serial already seen, get negative serials counting down from
        /// -1, so every slot stays distinct and non-zero.
        /// </summary>
        public static bool BuildDataIndexFile(StartUpInputDetails suid, bool creating)
        {
            // Any front lock this process holds is released first, so it cannot block the
            // whole-file lock taken below or get in the way of closing the old stream.
            if (suid.FileStreamIndex != null)
            {
                DataIndexFileFrontUnlock(suid);
            }
            try
            {
                if (creating)
                {
                    try
                    {
                        if(suid.FileStreamIndex!=null)
                        {
                            suid.FileStreamIndex.Close();
                        }
                    }
                    catch
                    {
                    }
                    // FileMode.Create truncates an existing index. This stream is write-only and
                    // uses the constructor's default sharing until it is replaced at the end.
                    suid.FileStreamIndex = new FileStream(suid.StrInputIndexFile, FileMode.Create, FileAccess.Write);
                }
                else
                {
                    if (!DataIndexFileWholeLock(suid))
                    {
                        return false;
                    }
                }
                // The start position skips the byte-order mark: 3 bytes for UTF-8, 2 for
                // Unicode (UTF-16, FF FE), none otherwise.
                suid.FileStreamData.Position = 0;
                if (suid.Iwo.Ifo.Idfe == InputDataFileEncoding.UTF8)
                {
                    suid.FileStreamData.Position = 3;
                }
                else if (suid.Iwo.Ifo.Idfe == InputDataFileEncoding.Unicode)
                {
                    suid.FileStreamData.Position = 2;
                }
                suid.FileStreamIndex.Position = 0;

                // Example: a front last read with SequenceWholeIndex 4 gives IndexSequence 5 and a
                // stored value of 6. Any process whose SequenceWholeLastRead differs then reloads
                // the whole index at its next front lock.
                suid.IndexSequence = ++suid.Sdif.SequenceWholeIndex;
                long lLength = suid.FileStreamData.Length;
                suid.DataFileSizeNow = lLength;

                bool lastLine = false;
                suid.DataHeaderSize = 0;
                // For XLSX the header line is consumed so it never gets a slot, and DataHeaderSize
                // records where the data rows begin, measured from byte 0.
                if (suid.Iwo.Ifo.Idft == InputDataFileType.XLSX)
                {
                    string strNotUsed;
                    if (!ReadLineFromDataManaged(suid, out lastLine, out strNotUsed))
                    {
                        if (creating)
                        {
                            suid.FileStreamIndex.Close();
                        }
                        else
                        {
                            DataIndexFileWholeUnlock(suid);
                        }
                        return false;
                    }
                    suid.DataHeaderSize = suid.FileStreamData.Position;
                }

                // A new front replaces the old one in memory. Slots stays 0 in the first write
                // below and is set only once the scan has counted the records.
                suid.Sdif = new StructDataIndexFront();
                suid.Sdif.Version = 2;
                suid.Sdif.HashHeader = suid.HashHeader;
                suid.Sdif.SequenceWholeIndex = suid.IndexSequence + 1;
                suid.Sdif.Idfe = suid.Iwo.Ifo.Idfe;
                suid.Sdif.Idft = suid.Iwo.Ifo.Idft;

                // The front is written now with Slots 0 and again after the scan with the final
                // count, so an index left behind by a failed scan shows no slots.
                DataIndexFileFrontWrite(suid);
                long largerInDataOnly = 0;
                int numberGood = 0;
                int numberBad = 0;
                int numberDup = 0;
                long badSerial = 0;
                HashSet<long> hsSerial = new HashSet<long>();
                long lStartOfLine;
                long lStartOfNext = suid.FileStreamData.Position;
                suid.UsedSpaceSizeNow = 0;
                // lStartOfNext is where the previous read ended, so each line's byte length
                // includes its line end. Example for a UTF-8 CSV file: a 3-byte mark and a 20-byte
                // header including CR LF put the first row at byte 23. A row "1001,A" with CR LF
                // then spans 8 bytes, giving AddressInData 24 and ByteLength 8.
                while (!lastLine)
                {
                    lStartOfLine = lStartOfNext;
                    string strLine;
                    if (!ReadLineFromDataManaged(suid, out lastLine, out strLine))
                    {
                        if (creating)
                        {
                            suid.FileStreamIndex.Close();
                        }
                        else
                        {
                            DataIndexFileWholeUnlock(suid);
                        }
                        return false;
                    }
                    if (strLine == null)
                    {
                        break;
                    }
                    lStartOfNext = suid.FileStreamData.Position;
                    int iLengthOfLine = (int)(lStartOfNext - lStartOfLine);
                    long lSerial = 0;

                    // Characters in TrimEndOfCSVRow are removed before the blank test, so a row
                    // left empty or all white space gets no slot. Its bytes stay in the data file
                    // and are not counted in used space.
                    strLine = strLine.TrimEnd(EntryConstants.TrimEndOfCSVRow);
                    if (string.IsNullOrWhiteSpace(strLine))
                    {
                        largerInDataOnly += iLengthOfLine;
                        continue;
                    }
                    // numberGood is both the count of records and this record's slot number, so
                    // after a build the slots run densely from 1 with none empty.
                    numberGood++;

                    lSerial = GetSerialFromLine(suid, strLine);
                    // Example: serials 1001, 1001 and 0 give slots holding 1001, -1 and -2, and
                    // one duplicate and one missing serial are reported.
                    if (lSerial > 0)
                    {
                        if (hsSerial.Contains(lSerial))
                        {
                            numberDup++;
                            lSerial = --badSerial;
                        }
                        else
                        {
                            hsSerial.Add(lSerial);
                        }
                    }
                    else
                    {
                        numberBad++;
                        lSerial = --badSerial;
                    }

                    StructDataIndexSlot sdis = new StructDataIndexSlot();
                    sdis.SerialNumber = lSerial;
                    // Addresses are stored 1-based, and readers and writers seek to AddressInData
                    // - 1. An address of 0 is left to mean no data yet, which is what
                    // AddSlotToDataIndexFile writes.
                    sdis.AddressInData = lStartOfLine + 1;
                    sdis.ByteLength = iLengthOfLine;
                    sdis.SlotSequence = 1;
                    sdis.SlotNumber = numberGood;
                    suid.Sdis = sdis;
                    suid.SlotNumberInUse = numberGood;
                    DataIndexFileSlotWrite(suid);
                    suid.UsedSpaceSizeNow += iLengthOfLine;
                }
                suid.Sdif.Slots = numberGood;
                suid.DataFileSizeNow = suid.FileStreamData.Length;
                DataIndexFileFrontWrite(suid);
                // The write-only creation stream is swapped for a shared read-write one, matching
                // how OpenManagedDataFiles opens an existing index.
                if (creating)
                {
                    suid.FileStreamIndex.Close();
                    suid.FileStreamIndex = new FileStream(suid.StrInputIndexFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
                else
                {
                    DataIndexFileWholeUnlock(suid);
                }
                if (numberBad > 0)
                {
                    MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + numberBad.ToString() + " " + AllTexts.ERR_WAR_MissingSerials, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                if (numberDup > 0)
                {
                    MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + numberDup.ToString() + " " + AllTexts.ERR_WAR_DuplicateSerials, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Build index problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        /// <summary>
        /// Reserves a new slot at the end of the index for the serial in SerialNumberInUse and
        /// leaves it locked by this process. Under the front lock it raises Slots, writes the
        /// front, and writes a slot with address 0 and length 0. It then drops the front lock and
        /// locks the slot's lock word. AddNewRecordToDataManaged fills the slot in and
        /// AbortedNewRecordNotSaved empties it; both release that lock. Example: with Slots at 7,
        /// the new slot is 8, at index byte 64 + 32 × 7 = 288.
        /// </summary>
        public static bool AddSlotToDataIndexFile(StartUpInputDetails suid)
        {
            try
            {
                if (!DataIndexFileFrontLockAndRead(suid))
                {
                    return false;
                }
                // The increment happens under the front lock, right after
                // DataIndexFileFrontLockAndRead has reread Slots. Two processes therefore cannot
                // take the same slot number.
                suid.SlotNumberInUse = ++suid.Sdif.Slots;
                DataIndexFileFrontWrite(suid);
                StructDataIndexSlot sdis = new StructDataIndexSlot();
                sdis.SerialNumber = suid.SerialNumberInUse;
                sdis.AddressInData = 0;
                sdis.ByteLength = 0;
                sdis.SlotSequence = 1;
                sdis.SlotNumber = suid.SlotNumberInUse;
                suid.Sdis = sdis;
                DataIndexFileSlotWrite(suid);
                DataIndexFileFrontUnlock(suid);
                if (!DataIndexFileSlotLock(suid))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The front lock is released on failure as well. Its unlock treats an IOException as
            // success, so calling it when the lock was not held only returns true.
            DataIndexFileFrontUnlock(suid);
            MessageBox.Show("Add slot problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Locks every byte of the index at its present length and stores that length in
        /// WholeIndexFileLockedLength, so DataIndexFileWholeUnlock releases the same range. Each
        /// round makes six tries, sleeping 0, 200, 400, 600 and 800 ms between them. A disposed
        /// stream is reopened and the round repeats at once. Six lock failures ask the user whether
        /// to keep waiting, and No returns false.
        /// </summary>
        public static bool DataIndexFileWholeLock(StartUpInputDetails suid)
        {
            try
            {
                while (true)
                {
                    int numberDisposed = 0;
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            suid.WholeIndexFileLockedLength = suid.FileStreamIndex.Length;
                            suid.FileStreamIndex.Lock(0, suid.WholeIndexFileLockedLength);
                            return true;
                        }
                        catch (ObjectDisposedException)
                        {
                            numberDisposed++;
                            break;
                        }
                        catch (IOException)
                        {
                            ;
                        }
                        if (i < 5)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }
                    // numberDisposed is at most 1, because the disposed case leaves the for loop.
                    // Reopening gives the next round a fresh stream on the same file.
                    if (numberDisposed == 1)
                    {
                        try
                        {
                            suid.FileStreamIndex.Close();
                        }
                        catch
                        {
                            ;
                        }
                        suid.FileStreamIndex = new FileStream(suid.StrInputIndexFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    }
                    else
                    {
                        if (MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + AllTexts.QUE_Managed_FrontLock, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index whole file lock problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Releases the range that DataIndexFileWholeLock locked, using the length it stored; an
        /// IOException from Unlock counts as success.
        /// </summary>
        public static bool DataIndexFileWholeUnlock(StartUpInputDetails suid)
        {
            try
            {
                suid.FileStreamIndex.Unlock(0, suid.WholeIndexFileLockedLength);
                return true;
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index whole file unlock problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }


        /// <summary>
        /// Takes the front lock on index bytes 56 to 59, reads the front into Sdif, and returns
        /// true while still holding the lock; the caller must call DataIndexFileFrontUnlock. If
        /// SequenceWholeIndex no longer equals SequenceWholeLastRead, the index has been rebuilt
        /// since this process last read it. The lock is then dropped, the whole index is reread,
        /// and the lock is taken again. Retries, disposed-stream reopening and the user prompt
        /// follow the pattern of DataIndexFileWholeLock.
        /// </summary>
        public static bool DataIndexFileFrontLockAndRead(StartUpInputDetails suid)
        {
            try
            {
                bool frontLocked;
                while (true)
                {
                    int numberDisposed = 0;

                    frontLocked = false;
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            // The locked bytes lie just past the 56 bytes that
                            // DataIndexFileFrontRead reads, so other processes can still read the
                            // front while this lock is held; only other front locks are kept out.
                            suid.FileStreamIndex.Lock(56, 4);
                            frontLocked = true;
                            break;
                        }
                        catch (ObjectDisposedException)
                        {
                            numberDisposed++;
                            break;
                        }
                        catch (IOException)
                        {
                            ;
                        }
                        if (i < 5)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }
                    if (frontLocked)
                    {
                        if (!DataIndexFileFrontRead(suid))
                        {
                            DataIndexFileFrontUnlock(suid);
                            return false;
                        }
                        if (suid.Sdif.SequenceWholeIndex != suid.SequenceWholeLastRead)
                        {
                            DataIndexFileFrontUnlock(suid);
                            // ReadWholeDataIndexFile replaces the map and SequenceWholeLastRead,
                            // so the next pass matches unless yet another rebuild has happened in
                            // between.
                            ReadWholeDataIndexFile(suid);
                            continue;
                        }
                        return true;
                    }
                    if (numberDisposed == 1)
                    {
                        try
                        {
                            suid.FileStreamIndex.Close();
                        }
                        catch
                        {
                            ;
                        }
                        suid.FileStreamIndex = new FileStream(suid.StrInputIndexFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    }
                    else
                    {
                        if (MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + AllTexts.QUE_Managed_FrontLock, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index front lock problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Releases index bytes 56 to 59. With no index stream it returns false, and an IOException
        /// from Unlock is taken as success.
        /// </summary>
        public static bool DataIndexFileFrontUnlock(StartUpInputDetails suid)
        {
            if(suid.FileStreamIndex==null)
            {
                return false;
            }
            try
            {
                suid.FileStreamIndex.Unlock(56, 4);
                return true;
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + Environment.NewLine + suid.StrInputIndexFile, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index front unlock problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Reads the first 56 bytes of the index into a fresh Sdif. A short read or an IOException
        /// is retried six times with the 0 to 800 ms back-off, and the user may then choose to
        /// retry again. On No, the method returns false and leaves Sdif as a newly constructed
        /// value.
        /// </summary>
        public static bool DataIndexFileFrontRead(StartUpInputDetails suid)
        {
            suid.Sdif = new StructDataIndexFront();
            try
            {
                do
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            suid.FileStreamIndex.Position = 0; // front
                            byte[] asBytes = new byte[56];
                            if (suid.FileStreamIndex.Read(asBytes, 0, 56) == 56)
                            {
                                suid.Sdif.FromBytesInfo(asBytes);
                                return true;
                            }
                        }
                        catch (IOException)
                        {
                            ;
                        }
                        if (i < 5)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }

                } while (MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + AllTexts.QUE_Managed_FrontRead, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + Environment.NewLine + suid.StrInputIndexFile, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index front read problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Writes 64 bytes from ToBytesAll at the start of the index, so the lock-word area at
        /// bytes 56 to 63 is written as well. The write is flushed at once so that other processes
        /// reading through their own streams see the new front. ToBytesAll must return at least 64
        /// bytes.
        /// </summary>
        public static bool DataIndexFileFrontWrite(StartUpInputDetails suid)
        {
            try
            {
                byte[] asInfo = suid.Sdif.ToBytesAll();
                while (true)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            suid.FileStreamIndex.Position = 0; // front
                            suid.FileStreamIndex.Write(asInfo, 0, 64);
                            suid.FileStreamIndex.Flush();
                            return true;
                        }
                        catch (IOException)
                        {
                            ;
                        }
                        if (i < 5)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }
                    if (MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + AllTexts.QUE_Managed_FrontWrite, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + Environment.NewLine + suid.StrInputIndexFile, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index front write problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Locks index bytes 60 to 63, which orders appends to the end of the data file.
        /// GetPositionAtEndOfData takes this lock, and the record writers release it with
        /// DataIndexFileFrontAddUnlock only after the new bytes are written, so two processes
        /// cannot choose the same end position. Unlike the front lock, it does not reopen a
        /// disposed stream.
        /// </summary>
        public static bool DataIndexFileFrontAddLock(StartUpInputDetails suid)
        {
            try
            {
                while (true)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            suid.FileStreamIndex.Lock(60, 4);
                            return true;
                        }
                        catch (IOException)
                        {
                            ;
                        }
                        if (i < 5)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }
                    if (MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + AllTexts.QUE_Managed_FrontLock, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index front add record lock problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Releases index bytes 60 to 63. With no index stream it returns false, and an IOException
        /// from Unlock counts as success.
        /// </summary>
        public static bool DataIndexFileFrontAddUnlock(StartUpInputDetails suid)
        {
            if (suid.FileStreamIndex == null)
            {
                return false;
            }
            try
            {
                suid.FileStreamIndex.Unlock(60, 4);
                return true;
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + Environment.NewLine + suid.StrInputIndexFile, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index front add record unlock problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Locks the last 4 bytes of the slot named by SlotNumberInUse. Slots follow the 64-byte
        /// front at 32 bytes each: 28 bytes of data and a 4-byte lock word. Example: slot 3 starts
        /// at 64 + 32 × 2 = 128, so bytes 156 to 159 are locked. Because DataIndexFileSlotRead
        /// reads only the first 28 bytes, other processes can still read a locked slot.
        /// </summary>
        public static bool DataIndexFileSlotLock(StartUpInputDetails suid)
        {
            try
            {
                long lSpot = 64L + 32L * (suid.SlotNumberInUse - 1) + 28L;
                while (true)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            suid.FileStreamIndex.Lock(lSpot, 4);
                            return true;
                        }
                        catch (IOException)
                        {
                            ;
                        }
                        if (i < 5)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }
                    if (MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + AllTexts.QUE_Managed_SlotLock, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index slot lock problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Uses the same offset as DataIndexFileSlotLock, so SlotNumberInUse must still name the
        /// locked slot. A negative slot number returns false, and an IOException from Unlock counts
        /// as success.
        /// </summary>
        public static bool DataIndexFileSlotUnlock(StartUpInputDetails suid)
        {
            try
            {
                if (suid.SlotNumberInUse < 0)
                {
                    return false;
                }
                long lSpot = 64L + 32L * (suid.SlotNumberInUse - 1) + 28L;
                suid.FileStreamIndex.Unlock(lSpot, 4);
                return true;
            }
            catch (IOException)
            {
                return true;
            }
           catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index slot unlock problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Reads the 28 data bytes of the slot named by SlotNumberInUse into a fresh Sdis and
        /// checks that the slot number stored in them equals the one requested. A mismatch means
        /// the bytes at that offset are not that slot, so the user is told the index needs
        /// rebuilding and false is returned at once, without retrying. Retries sleep 0, 100, 200,
        /// 300 and 400 ms, after which the user may choose to try again.
        /// </summary>
        public static bool DataIndexFileSlotRead(StartUpInputDetails suid)
        {
            suid.Sdis = new StructDataIndexSlot();
            try
            {
                byte[] asBytes = new byte[28];
                do
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            // Example: slot 1 is read from byte 64 and slot 2 from byte 96. A slot
                            // past the file's end returns fewer than 28 bytes and is retried like
                            // an IOException.
                            suid.FileStreamIndex.Position = 64 + 32 * (suid.SlotNumberInUse - 1);
                            if (suid.FileStreamIndex.Read(asBytes, 0, 28) == 28)
                            {
                                suid.Sdis.FromBytesInfo(asBytes);
                                if (suid.Sdis.SlotNumber != suid.SlotNumberInUse)
                                {
                                    MessageBox.Show(AllTexts.ERR_Index_NeedsRebuild, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                                    return false;
                                }
                                return true;
                            }
                        }
                        catch (IOException)
                        {
                            ;
                        }
                        if (i < 5)
                        {
                            Thread.Sleep(i * 100);
                        }
                    }
                } while (MessageBox.Show("Serial " + suid.SerialNumberInUse.ToString() + Environment.NewLine + suid.StrInputIndexFile + Environment.NewLine + AllTexts.QUE_Managed_SlotRead, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index slot read problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Writes all 32 bytes from ToBytesAll at the slot's offset, the lock-word area included,
        /// and flushes so other processes see the change. The contents come from suid.Sdis and the
        /// position from SlotNumberInUse, which callers must keep in step.
        /// </summary>
        public static bool DataIndexFileSlotWrite(StartUpInputDetails suid)
        {
            try
            {
                byte[] asBytes;
                asBytes = suid.Sdis.ToBytesAll();
                while (true)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            suid.FileStreamIndex.Position = 64 + 32 * (suid.SlotNumberInUse - 1);
                            suid.FileStreamIndex.Write(asBytes, 0, 32);
                            suid.FileStreamIndex.Flush();
                            return true;
                        }
                        catch (IOException)
                        {
                            ;
                        }
                        if (i < 5)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }
                    if (MessageBox.Show(suid.StrInputIndexFile + Environment.NewLine + AllTexts.QUE_Managed_SlotWrite, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index slot write problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Writes a new record at the end of the data file for the slot reserved by
        /// AddSlotToDataIndexFile, and records its address in that slot. The steps run in order:
        /// raise SequenceAnyChange under the front lock; encode the record plus a line end; take
        /// the add lock and find the end; write the bytes; release the add lock; then write and
        /// unlock the slot. The slot is written only after the data, so its address never points at
        /// bytes not yet written.
        /// </summary>
        public static bool AddNewRecordToDataManaged(StartUpInputDetails suid, string strRecord)
        {
            byte[] asBytesOut;
            try
            {
                if (!DataIndexFileFrontLockAndRead(suid))
                {
                    DataIndexFileSlotUnlock(suid);
                    return false;
                }
                suid.Sdif.SequenceAnyChange++;
                DataIndexFileFrontWrite(suid);
                DataIndexFileFrontUnlock(suid);

                Encoding encodingUse = CheckEncoding.GetEncodingFromIdfe(suid.Iwo.Ifo.Idfe);
                byte[] asBytes;

                // ASC records are laid out by byte position through ConvertToBytesASC, so each
                // field starts at its fixed byte offset even when characters before it take
                // several bytes. Other types are encoded as one run.
                if (suid.Iwo.Ifo.Idft == InputDataFileType.ASC)
                {
                    ConvertToBytesASC(suid.Partsllcc, strRecord, encodingUse, out asBytes);
                }
                else
                {
                    asBytes = encodingUse.GetBytes(strRecord);
                }

                // The line end is encoded with the file's encoding, so under UTF-16 CR LF takes 4
                // bytes, not 2.
                byte[] asEOL = encodingUse.GetBytes(Environment.NewLine);
                asBytesOut = new byte[asBytes.Length + asEOL.Length];
                Array.Copy(asBytes, asBytesOut, asBytes.Length);
                Array.Copy(asEOL, 0, asBytesOut, asBytes.Length, asEOL.Length);

                long lendLastRead;
                if (!GetPositionAtEndOfData(suid, out lendLastRead))
                {
                    DataIndexFileFrontAddUnlock(suid);
                    DataIndexFileSlotUnlock(suid);
                    return false;
                }
                // Example: data ending at 5000 bytes and a 42-byte record give AddressInData 5001,
                // ByteLength 42 and DataFileSizeNow 5042. GetPositionAtEndOfData then uses 5042 as
                // the floor for the next append.
                suid.DataFileSizeNow = lendLastRead + asBytesOut.Length;
                suid.Sdis.ByteLength = asBytesOut.Length;
                suid.Sdis.AddressInData = lendLastRead + 1;
                // SlotSequence goes up on every write. UpdateWholeDataIndexFile and
                // UpdateAddedToDataIndexFile compare it to tell that a record has changed.
                suid.Sdis.SlotSequence++;
                if (!WriteRecordToManagedData(suid, asBytesOut))
                {
                    DataIndexFileFrontAddUnlock(suid);
                    DataIndexFileSlotUnlock(suid);
                    return false;
                }
                DataIndexFileFrontAddUnlock(suid);

                DataIndexFileSlotWrite(suid);
                DataIndexFileSlotUnlock(suid);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // After an exception all three locks are released; each unlock returns success on an
            // IOException.
            DataIndexFileFrontUnlock(suid);
            DataIndexFileFrontAddUnlock(suid);
            DataIndexFileSlotUnlock(suid);
            MessageBox.Show("Add record problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Takes the add lock and returns the byte offset where a new record goes: the larger of
        /// the file's current length and DataFileSizeNow. When this returns true the add lock is
        /// still held, and the caller releases it with DataIndexFileFrontAddUnlock after writing.
        /// Example: a length of 4990 with DataFileSizeNow at 5042 gives 5042, so a stale length
        /// cannot place a new record over this process's last append.
        /// </summary>
        private static bool GetPositionAtEndOfData(StartUpInputDetails suid, out long position)
        {
            position = -1;
            try
            {
                if (!DataIndexFileFrontAddLock(suid))
                {
                    return false;
                }
                try
                {
                    position = suid.FileStreamData.Length;
                }
                catch (IOException)
                {
                    // An IOException on Length is handled by reopening the data stream once. A
                    // second failure goes to the outer catch while the add lock is still held.
                    try
                    {
                        suid.FileStreamData.Close();
                    }
                    catch
                    {
                        ;
                    }
                    suid.FileStreamData = new FileStream(suid.StrInputDataFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    position = suid.FileStreamData.Length;
                }
                if (position < suid.DataFileSizeNow)
                {
                    position = suid.DataFileSizeNow;
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Find end of data file problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Undoes a slot reserved by AddSlotToDataIndexFile when no record is saved. The serial
        /// leaves the map, the slot is rewritten with serial 0, which every scan treats as empty,
        /// and the slot lock is released. It works on suid.Sdis and SlotNumberInUse as the
        /// reservation left them. The slot itself stays in the index, so Slots is not reduced.
        /// </summary>
        public static bool AbortedNewRecordNotSaved(StartUpInputDetails suid)
        {
            try
            {
                suid.SerialNumbersInManaged.Remove(suid.Sdis.SerialNumber);
                suid.Sdis.SerialNumber = 0;
                DataIndexFileSlotWrite(suid);
                DataIndexFileSlotUnlock(suid);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            DataIndexFileSlotUnlock(suid);
            MessageBox.Show("Aborted record problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Replaces the record of the current slot with strRecord and serial newSerial; the current
        /// slot is given by suid.Sdis and SlotNumberInUse, with its slot lock held. If the encoded
        /// text and line end fit in the old ByteLength, the record is rewritten in place and padded
        /// with spaces, so its length and every other address stay the same. Otherwise it is
        /// appended like a new record, and WriteBlanksToManagedData runs on the slot value saved
        /// before the move. Example: ByteLength 20, 15 bytes of text and CR LF leave 3 spaces.
        /// </summary>
        public static bool UpdateRecordInDataManaged(StartUpInputDetails suid, string strRecord, long newSerial)
        {
            byte[] asBytesOut;
            try
            {
                if (!DataIndexFileFrontLockAndRead(suid))
                {
                    DataIndexFileSlotUnlock(suid);
                    return false;
                }
                suid.Sdif.SequenceAnyChange ++;
                DataIndexFileFrontWrite(suid);
                DataIndexFileFrontUnlock(suid);

                Encoding encodingUse = CheckEncoding.GetEncodingFromIdfe(suid.Iwo.Ifo.Idfe);
                byte[] asBytes;

                if (suid.Iwo.Ifo.Idft == InputDataFileType.ASC)
                {
                    ConvertToBytesASC(suid.Partsllcc, strRecord, encodingUse, out asBytes);
                }
                else
                {
                    asBytes = encodingUse.GetBytes(strRecord);
                }
                byte[] asEOL = encodingUse.GetBytes(Environment.NewLine);
                bool boolMove = false;
                if ((asBytes.Length + asEOL.Length) > suid.Sdis.ByteLength)
                {
                    boolMove = true;
                }

                if(!boolMove)
                {
                    // Under UTF-16 each space takes 2 bytes, so the spare bytes are halved to a
                    // character count. Example: ByteLength 40, 30 text bytes and a 4-byte line end
                    // leave 6 bytes, which is 3 spaces.
                    int length = suid.Sdis.ByteLength - asBytes.Length - asEOL.Length;
                    if (encodingUse == Encoding.Unicode)
                    {
                        length = length / 2;
                    }
                    // asTry is exactly ByteLength bytes long. The spaces go between the text and
                    // the line end, so the record still ends with a line end, which
                    // ReadRecordFromManagedData requires.
                    byte[] asTry = new byte[suid.Sdis.ByteLength];
                    Array.Copy(asBytes, asTry, asBytes.Length);
                    if (length > 0)
                    {
                        string str = new string(' ', length);
                        byte[] asSpaces = encodingUse.GetBytes(str);
                        Array.Copy(asSpaces, 0, asTry, asBytes.Length, asSpaces.Length);
                        Array.Copy(asEOL, 0, asTry, asBytes.Length+asSpaces.Length, asEOL.Length);
                    }
                    else
                    {
                        Array.Copy(asEOL, 0, asTry, asBytes.Length, asEOL.Length);
                    }
                   
                    asBytes = asTry;
                    suid.Sdis.SlotSequence ++;
                    suid.Sdis.SerialNumber = newSerial;
                    // In the in-place path the slot is written before the data; it keeps its old
                    // address and length and takes the new sequence and serial.
                    DataIndexFileSlotWrite(suid);
                    // Used space is lowered by the slot's length here and raised by the same
                    // amount inside WriteRecordToManagedData, so an in-place update leaves it
                    // unchanged.
                    suid.UsedSpaceSizeNow -= suid.Sdis.ByteLength;
                    if (!WriteRecordToManagedData(suid, asBytes))
                    {
                        DataIndexFileSlotUnlock(suid);
                        return false;
                    }
                    DataIndexFileSlotUnlock(suid);
                    return true;
                }

                // asBytes[] will not fit in the space that had been available

                asBytesOut = new byte[asBytes.Length + asEOL.Length];
                Array.Copy(asBytes, asBytesOut, asBytes.Length);
                Array.Copy(asEOL, 0, asBytesOut, asBytes.Length, asEOL.Length);

                // The slot value from before the move is kept, so that after the new copy is
                // written and the slot updated, the region it names can be blanked.
                StructDataIndexSlot sdisLastRead = suid.Sdis;
                long lendLastRead;
                if (!GetPositionAtEndOfData(suid, out lendLastRead))
                {
                    DataIndexFileFrontAddUnlock(suid);
                    DataIndexFileSlotUnlock(suid);
                    return false;
                }
                suid.DataFileSizeNow = lendLastRead + asBytesOut.Length;
                suid.Sdis.ByteLength = asBytesOut.Length;
                suid.Sdis.AddressInData = lendLastRead + 1;
                suid.Sdis.SlotSequence++;
                suid.Sdis.SerialNumber = newSerial;
                if (!WriteRecordToManagedData(suid, asBytesOut))
                {
                    DataIndexFileFrontAddUnlock(suid);
                    DataIndexFileSlotUnlock(suid);
                    return false;
                }
                DataIndexFileFrontAddUnlock(suid);

                DataIndexFileSlotWrite(suid);
                DataIndexFileSlotUnlock(suid);

                suid.Sdis = sdisLastRead;
                WriteBlanksToManagedData(suid);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            DataIndexFileFrontUnlock(suid);
            DataIndexFileFrontAddUnlock(suid);
            DataIndexFileSlotUnlock(suid);
            MessageBox.Show("Update record problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;

        }

        /// <summary>
        /// Reads one line from the current position of FileStreamData, one byte at a time, and
        /// leaves the stream just past the line end, so callers can take Position as the start of
        /// the next line. A CR (code 13) ends the line, and the byte after it, or the byte pair
        /// under UTF-16, is consumed without being checked. For XLSX, a double-quote byte toggles a
        /// quoted state in which a CR is kept in the line and reading goes on. At end of file
        /// lastLine is set, and the bytes gathered so far are still returned, possibly as an empty
        /// string.
        /// </summary>
        public static bool ReadLineFromDataManaged(StartUpInputDetails suid, out bool lastLine, out string line)
        {
            Encoding encodingUse = CheckEncoding.GetEncodingFromIdfe(suid.Iwo.Ifo.Idfe);
            line = null;
            lastLine = false;
            bool inQuotes = false;
            try
            {
                List<byte> lstBytes = new List<byte>();
                while (true)
                {
                    int firstByte = 0;
                    int secondByte = 0;
                    byte currentByte = 0;
                    firstByte = suid.FileStreamData.ReadByte();
                    // For single-byte and UTF-8 reads, end of file is caught at the first byte.
                    // Under UTF-16 the check waits for the second byte of the pair, so a lone
                    // trailing byte is dropped.
                    if (encodingUse != Encoding.Unicode && firstByte == -1)
                    {
                        lastLine = true;
                        break;
                    }
                    if (encodingUse == Encoding.Unicode)
                    {
                        secondByte = suid.FileStreamData.ReadByte();
                        if (secondByte == -1)
                        {
                            lastLine = true;
                            break;
                        }
                    }
                    currentByte = (byte)firstByte;
                    // The quote test looks only at the first byte, which under UTF-16 is the low
                    // byte of the code unit.
                    if (suid.Iwo.Ifo.Idft == InputDataFileType.XLSX && currentByte == 34)
                    {
                        inQuotes = !inQuotes;
                    }
                    else if (secondByte == 0 && currentByte == 13)
                    {
                        // secondByte stays 0 for non-UTF-16 reads, so the test matches a CR in
                        // every encoding, and under UTF-16 only the unit 0D 00. The next byte,
                        // normally LF, is skipped, together with its second byte under UTF-16.
                        suid.FileStreamData.ReadByte();
                        if (encodingUse == Encoding.Unicode)
                        {
                            suid.FileStreamData.ReadByte();
                        }
                        if (!inQuotes)
                        {
                            break;
                        }
                    }
                    lstBytes.Add(currentByte);
                    if (encodingUse == Encoding.Unicode)
                    {
                        lstBytes.Add((byte)secondByte);
                    }
                }
                // The bytes are decoded only once the line is complete, so a multi-byte character
                // is never split in the middle.
                line = encodingUse.GetString(lstBytes.ToArray());
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Read line from  data problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Returns the record's serial number, or 0 when none is found. For XLSX it parses the text
        /// before the first comma, or the whole line when there is no comma: "1001,A" gives 1001,
        /// while ",A", "x,A" and "-5,A" all give 0. Other types read a fixed-width field through
        /// RawDataConvert at the 1-based column LocationSerial, WidthSerial characters wide.
        /// Whatever that yields is returned without the positive check.
        /// </summary>
        public static long GetSerialFromLine(StartUpInputDetails suid, string line)
        {
            if (suid.Iwo.Ifo.Idft == InputDataFileType.XLSX)
            {
                int index = line.IndexOf(',');
                if (index < 0)
                {
                    index = line.Length;
                }
                if (index > 0)
                {
                    long lSerial;
                    long.TryParse(line.Substring(0, index), out lSerial);
                    if (lSerial > 0)
                    {
                        return lSerial;
                    }
                }
            }
            else
            {
                long lSerial;
                RawDataConvert.GetValueFromString(line, suid.Pdp.LocationSerial - 1, suid.Pdp.WidthSerial, out lSerial);
                return lSerial;
            }
            return 0;
        }

        /// <summary>
        /// Returns line with its serial replaced by SerialNumberChanged. For XLSX, everything
        /// before the first comma is replaced, or the whole line when there is no comma. For fixed
        /// formats, the field at 1-based LocationSerial, WidthSerial characters wide, takes the
        /// formatted value. Example: location 5 and width 3 keep characters 0 to 3, insert the
        /// serial, and resume from index 7. The line must be at least LocationSerial - 1 +
        /// WidthSerial characters long, or Substring throws.
        /// </summary>
        public static string PutSerialToLine(StartUpInputDetails suid, string line)
        {
            string strNew = line;
            if (suid.Iwo.Ifo.Idft == InputDataFileType.XLSX)
            {
                int index = line.IndexOf(',');
                if (index >= 0)
                {
                    strNew = suid.SerialNumberChanged.ToString() + line.Substring(index);
                }
                else
                {
                    strNew = suid.SerialNumberChanged.ToString();
                }
            }
            else
            {
                string strSerial;
                RawDataConvert.PutValueToString(suid.SerialNumberChanged, suid.Pdp.WidthSerial, out strSerial);
                if (suid.Pdp.LocationSerial == 1)
                {
                    strNew = strSerial + line.Substring(suid.Pdp.WidthSerial);
                }
                else
                {
                    strNew = line.Substring(0, suid.Pdp.LocationSerial - 1) + strSerial + line.Substring(suid.Pdp.LocationSerial - 1 + suid.Pdp.WidthSerial);
                }
            }
            return strNew;
        }

        /// <summary>
        /// Splits one CSV row into fields with double quotes respected: commas inside quotes do not
        /// split, the quote marks are dropped, and a doubled quote inside a quoted field gives one
        /// quote. Example: a,"b,c","d""e" gives a, b,c and d"e. Only the last field is
        /// right-trimmed, and it is added only when it is not empty, so "a,b," gives two fields and
        /// an empty line gives none.
        /// </summary>
        public static bool GetColumnsFromCSVRecord(string line, out List<string> columns)
        {
            columns = new List<string>();

            bool inQuotes = false;

            try
            {
                StringBuilder currentField = new StringBuilder();

                for (int i = 0; i < line.Length; i++)
                {
                    char currentChar = line[i];

                    if (currentChar == '"')
                    {
                        if (inQuotes && i < line.Length - 1 && line[i + 1] == '"')
                        {
                            currentField.Append('"');
                        }
                        inQuotes = !inQuotes;
                    }
                    else if (currentChar == ',' && !inQuotes)
                    {
                        columns.Add(currentField.ToString());
                        currentField.Clear();
                    }
                    else
                    {
                        currentField.Append(currentChar);
                    }
                }
                if (currentField.Length > 0)
                {
                    columns.Add(currentField.ToString().TrimEnd());
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Get columns from line problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Reads the current slot's record, ByteLength bytes from the 1-based AddressInData, and
        /// returns it without its line end. ASC text is rebuilt field by field from Partsllcc. Each
        /// entry's Identifier is a 1-based byte position and its Count a width: negative for a
        /// field that is not padded, positive for one padded with spaces to that many characters. A
        /// record without a line end at its end means the slot does not match the data, so an index
        /// problem is shown and false returned without retrying.
        /// </summary>
        public static bool ReadRecordFromManagedData(StartUpInputDetails suid, out string strRecord)
        {
            Encoding encodingUse = CheckEncoding.GetEncodingFromIdfe(suid.Iwo.Ifo.Idfe);
            strRecord = null;
            try
            {
                byte[] asBytes = new byte[suid.Sdis.ByteLength];
                while (true)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            suid.FileStreamData.Position = suid.Sdis.AddressInData - 1;
                            suid.FileStreamData.Read(asBytes, 0, suid.Sdis.ByteLength);
                            if (suid.Iwo.Ifo.Idft == InputDataFileType.ASC)
                            {
                                StringBuilder sb = new StringBuilder();
                                foreach (ListLongCount lc in suid.Partsllcc)
                                {
                                    // A part that starts past the record's end stops the rebuild,
                                    // and a part that runs over the end is cut short. Example:
                                    // ByteLength 10, Identifier 8 and Count 5 give 8 + 5 > 10, so
                                    // iRead becomes 10 - 8 + 1 = 3 bytes, positions 8 to 10.
                                    if (lc.Identifier > suid.Sdis.ByteLength)
                                    {
                                        break;
                                    }
                                    int iRead;
                                    bool fixedWidth = false;
                                    if (lc.Count < 0)
                                    {
                                        iRead = (int)(-lc.Count);
                                    }
                                    else
                                    {
                                        fixedWidth = true;
                                        iRead = (int)lc.Count;
                                    }
                                    if (lc.Identifier + iRead > suid.Sdis.ByteLength)
                                    {
                                        iRead = suid.Sdis.ByteLength - (int)lc.Identifier + 1;
                                        if (iRead <= 0)
                                        {
                                            break;
                                        }
                                    }
                                    MemoryStream ms = new MemoryStream();
                                    ms.Write(asBytes, (int)lc.Identifier - 1, iRead);
                                    ms.Position = 0;
                                    BinaryReader br = new BinaryReader(ms, encodingUse);
                                    // ReadChars asks for iRead characters out of iRead bytes, so
                                    // multi-byte characters return fewer. For fixed-width parts
                                    // the loop below pads the shortfall with spaces.
                                    char[] acRead = br.ReadChars(iRead);
                                    sb.Append(acRead);
                                    if (fixedWidth)
                                    {
                                        int index = acRead.Length;
                                        while (index++ < iRead)
                                        {
                                            sb.Append(' ');
                                        }
                                    }
                                }
                                // A CR LF is appended to the rebuilt ASC text, so the line-end
                                // check below applies to ASC records as well.
                                sb.Append("\r\n");
                                strRecord = sb.ToString();
                            }
                            else
                            {
                                strRecord = encodingUse.GetString(asBytes);
                            }
                            if (strRecord.EndsWith(Environment.NewLine))
                            {
                                if (suid.Iwo.Ifo.Idft == InputDataFileType.XLSX)
                                {
                                    // XLSX rows also lose their trailing TrimEndOfCSVRow
                                    // characters, the same trimming BuildDataIndexFile applies
                                    // before it takes a row's serial.
                                    strRecord = strRecord.TrimEnd(Environment.NewLine.ToCharArray()).TrimEnd(EntryConstants.TrimEndOfCSVRow);
                                }
                                else
                                {
                                    strRecord = strRecord.TrimEnd(Environment.NewLine.ToCharArray());
                                }
                                return true;
                            }
                            MessageBox.Show(AllTexts.ERR_Index_Problem, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                            return false;
                        }
                        catch (IOException)
                        {
                            // After each of the five failed tries, the last included, this sleeps
                            // 0 to 800 ms in steps of 200 ms. The user is then asked whether to
                            // reopen the data stream and try again.
                            Thread.Sleep(i * 200);
                        }
                    }
                    if (MessageBox.Show(suid.StrInputDataFile + Environment.NewLine + AllTexts.QUE_Managed_DataLock, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                    try
                    {
                        suid.FileStreamData.Close();
                    }
                    catch
                    {
                        ;
                    }
                    suid.FileStreamData = new FileStream(suid.StrInputDataFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Reading record problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Writes exactly Sdis.ByteLength bytes of asBytes at the 1-based AddressInData, flushes,
        /// and adds ByteLength to UsedSpaceSizeNow; asBytes must hold at least that many bytes.
        /// AddNewRecordToDataManaged and UpdateRecordInDataManaged call it while holding the slot
        /// lock, plus the add lock when appending. After five I/O failures the user may reopen the
        /// data stream and retry.
        /// </summary>
        public static bool WriteRecordToManagedData(StartUpInputDetails suid, byte[] asBytes)
        {
            try
            {
                while (true)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            suid.FileStreamData.Position = suid.Sdis.AddressInData - 1;
                            suid.FileStreamData.Write(asBytes, 0, suid.Sdis.ByteLength);
                            suid.FileStreamData.Flush();
                            suid.UsedSpaceSizeNow += suid.Sdis.ByteLength;
                            return true;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }
                    if (MessageBox.Show(suid.StrInputDataFile + Environment.NewLine + AllTexts.QUE_Managed_DataLock, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                    try
                    {
                        suid.FileStreamData.Close();
                    }
                    catch
                    {
                        ;
                    }
                    suid.FileStreamData = new FileStream(suid.StrInputDataFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Writing record problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Overwrites the region named by suid.Sdis with spaces ending in a line end and lowers
        /// UsedSpaceSizeNow by its length. The result is an all-blank line, which
        /// BuildDataIndexFile skips on a rebuild. Only ByteLength bytes are written, so the bytes
        /// after the region are left alone. Example: a 12-byte UTF-8 region becomes 10 spaces
        /// followed by CR LF.
        /// </summary>
        public static bool WriteBlanksToManagedData(StartUpInputDetails suid)
        {
            string strBlank = new string(' ', suid.Sdis.ByteLength - Environment.NewLine.Length) + Environment.NewLine;
            byte[] asBytes;
            // UTF-16 takes 2 bytes a character, so half as many characters fill the same bytes.
            if (suid.Iwo.Ifo.Idfe == InputDataFileEncoding.Unicode)
            {
                // Example: a 40-byte region gives 20 - 2 = 18 spaces plus CR LF, which is 20
                // characters and therefore 40 bytes in UTF-16.
                asBytes = Encoding.Unicode.GetBytes(new string(' ', suid.Sdis.ByteLength / 2 - Environment.NewLine.Length) + Environment.NewLine);
            }
            else if (suid.Iwo.Ifo.Idft == InputDataFileType.ASC)
            {
                asBytes = Encoding.ASCII.GetBytes(strBlank + Environment.NewLine);
            }
            else
            {
                asBytes = Encoding.UTF8.GetBytes(strBlank + Environment.NewLine);
            }
            // Used space is lowered before the write is attempted, so it stays lowered even if the
            // user gives up on the write.
            suid.UsedSpaceSizeNow -= suid.Sdis.ByteLength;
            try
            {
                while (true)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            suid.FileStreamData.Position = suid.Sdis.AddressInData - 1;
                            suid.FileStreamData.Write(asBytes, 0, suid.Sdis.ByteLength);
                            suid.FileStreamData.Flush();
                            return true;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(i * 200);
                        }
                    }
                    if (MessageBox.Show(suid.StrInputDataFile + Environment.NewLine + AllTexts.QUE_Managed_DataLock, AllTexts.INF_Banner_Question, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                    try
                    {
                        suid.FileStreamData.Close();
                    }
                    catch
                    {
                        ;
                    }
                    suid.FileStreamData = new FileStream(suid.StrInputDataFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Writing blank record problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Builds a two-sheet workbook. Serials lists each map entry with its slot and that slot's
        /// address and length, and Slots lists every slot from 1 to Slots in the front. A slot with
        /// address 0 and a serial shows Not saved, which is how a slot reserved by
        /// AddSlotToDataIndexFile and not yet written appears. Serial 0 shows Empty, and an
        /// unreadable slot shows Failed and question marks. Both tables read through
        /// SlotNumberInUse and Sdis, so those fields are changed after the report.
        /// </summary>
        public static void DataIndexReport(StartUpInputDetails suid)
        {
            try
            {
                DataIndexFileFrontRead(suid);

                DataSet ds = new DataSet("CSVIndexReport");

                DataTable dtSerials = new DataTable("Serials");
                ds.Tables.Add(dtSerials);
                dtSerials.Columns.Add(new DataColumn("Serial", typeof(string)));
                dtSerials.Columns.Add(new DataColumn("Slot", typeof(string)));
                dtSerials.Columns.Add(new DataColumn("Where", typeof(string)));
                dtSerials.Columns.Add(new DataColumn("Bytes", typeof(string)));

                foreach (SerialNumberInManaged sim in suid.SerialNumbersInManaged.Values)
                {
                    DataRow row = dtSerials.NewRow();
                    row[0] = sim.SerialNumber.ToString();
                    row[1] = sim.SlotNumber.ToString();
                    suid.SlotNumberInUse = sim.SlotNumber;
                    if (DataIndexFileSlotRead(suid))
                    {
                        if (suid.Sdis.AddressInData > 0)
                        {
                            row[2] = suid.Sdis.AddressInData.ToString();
                            row[3] = suid.Sdis.ByteLength.ToString();
                        }
                        else if (suid.Sdis.SerialNumber != 0)
                        {
                            row[2] = "Not saved";
                        }
                    }
                    else
                    {
                        row[1] = "Failed";
                        row[2] = "?";
                        row[3] = "?";
                    }
                    dtSerials.Rows.Add(row);
                }

                DataTable dtSlots = new DataTable("Slots");
                ds.Tables.Add(dtSlots);
                dtSlots.Columns.Add(new DataColumn("Slot", typeof(string)));
                dtSlots.Columns.Add(new DataColumn("Serial", typeof(string)));
                dtSlots.Columns.Add(new DataColumn("Where", typeof(string)));
                dtSlots.Columns.Add(new DataColumn("Bytes", typeof(string)));

                for (int i = 1; i <= suid.Sdif.Slots; i++)
                {
                    DataRow row = dtSlots.NewRow();
                    row[0] = i.ToString();
                    suid.SlotNumberInUse = i;
                    if (DataIndexFileSlotRead(suid))
                    {
                        if (suid.Sdis.SerialNumber != 0)
                        {
                            row[1] = suid.Sdis.SerialNumber.ToString();
                        }
                        else
                        {
                            row[1] = "Empty";
                        }
                        if (suid.Sdis.AddressInData > 0)
                        {
                            row[2] = suid.Sdis.AddressInData.ToString();
                            row[3] = suid.Sdis.ByteLength.ToString();
                        }
                        else if (suid.Sdis.SerialNumber != 0)
                        {
                            row[2] = "Not saved";
                        }
                    }
                    else
                    {
                        row[1] = "Failed";
                        row[2] = "?";
                        row[3] = "?";
                    }
                    dtSlots.Rows.Add(row);
                }
                // The report name is the index name without its last extension plus Report.xlsx;
                // for example A_B.csv_index gives A_BReport.xlsx. The path has no folder, so it
                // resolves against the current directory.
                string strPath = Path.GetFileNameWithoutExtension(suid.StrInputIndexFile) + "Report.xlsx";
                OpenXMLHandling.CreateExcelDocument(ds, strPath);
                OpenXMLHandling.ViewFileInExcel(suid.Ps, strPath);
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            MessageBox.Show("Index report problem" + Environment.NewLine + AllTexts.ERR_Managed_Failure, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
        }


        /// <summary>
        /// Encodes a fixed-format line into a byte array as long as the string. Each Partsllcc part
        /// is placed at its 1-based byte position Identifier and fitted into exactly iRead bytes,
        /// the absolute value of Count. Each part is encoded without a byte-order mark. Trailing
        /// spaces beyond the width are dropped, a shorter result is padded with spaces, and a
        /// longer one is reported and cut. Processing stops at the first part that starts past the
        /// line's end, and bytes that no part covers stay 0.
        /// </summary>
        private static void ConvertToBytesASC(ListLongCountCollection Partsllcc, string strLine, Encoding encodingUse, out byte[] asBytesOutAll)
        {
            asBytesOutAll = new byte[strLine.Length];
            foreach (ListLongCount lc in Partsllcc)
            {
                if (lc.Identifier > strLine.Length)
                {
                    return;
                }
                int iRead;
                if (lc.Count < 0)
                {
                    iRead = (int)(-lc.Count);
                }
                else
                {
                    iRead = (int)lc.Count;
                }
                // Example: with a 10-character line, Identifier 8 and Count 5 give 8 + 5 > 10, so
                // iRead is 3 and characters 8 to 10 are used.
                if (lc.Identifier + iRead > strLine.Length)
                {
                    iRead = strLine.Length - (int)lc.Identifier + 1;
                    if (iRead <= 0)
                    {
                        return;
                    }
                }

                string strUse = strLine.Substring((int)lc.Identifier - 1, iRead);

                MemoryStream ms = new MemoryStream();
                StreamWriter sw = null;

                // UTF-8 and UTF-16 are given instances that emit no byte-order mark, so the stream
                // holds only the field's bytes and its position equals their count.
                if (encodingUse == Encoding.Default)
                {
                    sw = new StreamWriter(ms, Encoding.Default);
                }
                else if (encodingUse == Encoding.UTF8)
                {
                    sw = new StreamWriter(ms, new UTF8Encoding(false, false));
                }
                else if (encodingUse == Encoding.Unicode)
                {
                    sw = new StreamWriter(ms, new UnicodeEncoding(false, false, false));
                }
                sw.Write(strUse);
                sw.Flush();
                int iBytes = (int)ms.Position;

                ms.Position = 0;
                byte[] asEncoded = new byte[iBytes];

                ms.Read(asEncoded, 0, iBytes);
                sw.Close();

                // Trailing spaces that push the encoding past the width are dropped first. For
                // example, "ab  " in a 3-byte field fits as "ab ".
                while (iBytes > iRead && asEncoded[iBytes - 1] == Convert.ToByte(' '))
                {
                    iBytes--;
                }

                byte[] asField = new byte[iRead];
                if (iBytes > iRead)
                {
                    MessageBox.Show(AllTexts.ERR_Text_Long + ": " + strUse, AllTexts.INF_Banner_Request, MessageBoxButton.OK, MessageBoxImage.Error);
                    Array.Copy(asEncoded, asField, iRead);
                }
                else
                {
                    Array.Copy(asEncoded, asField, iBytes);

                    while (iBytes < iRead)
                    {
                        asField[iBytes++] = Convert.ToByte(' ');
                    }
                }

                // After a cut, the end moves back until IsOKAsLastByte accepts the last byte, and
                // the rest is filled with spaces. Example: "aé" in UTF-8 is 3 bytes, so a 2-byte
                // field first keeps 'a' and the first byte of é. If IsOKAsLastByte rejects that
                // byte, it is replaced by a space.
                if (iBytes > iRead)
                {
                    iBytes = iRead;
                    while (iBytes != 0)
                    {
                        if (CheckEncoding.IsOKAsLastByte(encodingUse, asField, iBytes - 1))
                        {
                            break;
                        }
                        iBytes--;
                    }
                    while (iBytes < iRead)
                    {
                        asField[iBytes++] = Convert.ToByte(' ');
                    }
                }
                // The fitted field is copied to Identifier - 1, and each part always contributes
                // exactly iRead bytes there.
                Array.Copy(asField, 0, asBytesOutAll, (int)lc.Identifier - 1, iRead);
            }
        }

    }
}
