/*
 * Carries one snapshot of a burn's progress in public fields: the recorder's unique id, a status
 * message, the task and current write action, elapsed, remaining and total times, the sector
 * range, the last read and written addresses, and system buffer use.
 */
using IMAPI2.Interop;

namespace FENVOZO.BurnMedia
{
    public enum BURN_MEDIA_TASK
    {
        BURN_MEDIA_TASK_FILE_SYSTEM,
        BURN_MEDIA_TASK_WRITING
    }

    /// <summary>
    /// The state of a running burn, as ReportProgress shows it.
    /// </summary>
    public class BurnData
    {
        public string UniqueRecorderId;
        public string StatusMessage;
        public BURN_MEDIA_TASK Task;

        public IMAPI_FORMAT2_DATA_WRITE_ACTION CurrentAction;
        public int ElapsedTime;
        public int RemainingTime;
        public int TotalTime;

        public long StartLba;
        public long SectorCount;
        public long LastReadLba;
        public long LastWrittenLba;
        public int TotalSystemBuffer;
        public int UsedSystemBuffer;
        public int FreeSystemBuffer;
    }
}
