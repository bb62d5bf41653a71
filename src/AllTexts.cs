/*
 * Holds the message texts as public constants. Because they are const, each value is compiled into
 * the code that uses it, so a changed text only reaches callers that are built again.
 */
namespace VeldaTro.Scotland.Portable.Library
{
    // The texts that the tools show: QUE_ a question, ERR_ an error, INF_ information,
    // INF_Banner_ a box title.
    public class AllTexts
    {
        /// <summary>
        /// Each question ends in a yes-or-no choice. All but the first offer to try again after the
        /// data file, the index front or a record's slot could not be reached, locked, read or
        /// written.
        /// </summary>
        public const string QUE_File_Create = "This data file does not exist. Create it?";
        public const string QUE_Managed_DataLock = "The data file cannot be reached; another user may be using it. Try again?";
        public const string QUE_Managed_FrontLock = "The index file cannot be locked; another user may be using it. Try again?";
        public const string QUE_Managed_FrontRead = "The front of the index file cannot be read. Try again?";
        public const string QUE_Managed_FrontWrite = "The front of the index file cannot be written. Try again?";
        public const string QUE_Managed_SlotLock = "This record is locked by another user. Try again?";
        public const string QUE_Managed_SlotRead = "The index entry of this record cannot be read. Try again?";
        public const string QUE_Managed_SlotWrite = "The index entry of this record cannot be written. Try again?";

        public const string ERR_File_Empty = "The data file is empty: it has no header line.";
        public const string ERR_File_Header = "The header line of the data file does not match the columns of this study.";
        public const string ERR_Index_NeedsRebuild = "The index file does not match the data file and needs to be rebuilt.";
        public const string ERR_Index_Problem = "There is a problem with the index file.";
        public const string ERR_Managed_Failure = "The shared data file could not be used as asked.";
        public const string ERR_Text_Long = "The text is too long for its field and has been cut";
        /// <summary>
        /// These two start in lower case with no subject, so they read as the rest of a sentence
        /// that begins with a count placed before them.
        /// </summary>
        public const string ERR_WAR_DuplicateSerials = "records have a serial number that another record has already.";
        public const string ERR_WAR_MissingSerials = "records have no valid serial number.";

        public const string INF_Banner_Information = "Information";
        public const string INF_Banner_Question = "Question";
        public const string INF_Banner_Request = "Request";
        public const string INF_Encoding_Use = "The encoding recorded in the index file is used";
        /// <summary>
        /// Ends in a colon, so the text shown after it completes the message.
        /// </summary>
        public const string INF_File_Created = "The index file has been created:";
        public const string INF_Open_Data = "Open data file";
        public const string INF_Serial_Deleted = "These serial numbers have been deleted by another user.";
        public const string INF_Serial_Duplicate = "These serial numbers stand more than once; the later record is used.";
    }
}
