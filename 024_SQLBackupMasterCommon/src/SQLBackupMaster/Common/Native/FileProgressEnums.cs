using System;

namespace SQLBackupMaster.Common.Native
{
    /// <summary>
    /// Why CopyFileEx calls its progress routine (dwCallbackReason), numbered as Windows defines it.
    /// </summary>
    public enum CopyCallbackReason : uint
    {
        ChunkFinished = 0x00000000,
        StreamSwitch = 0x00000001
    }

    /// <summary>
    /// Why MoveFileWithProgress calls its progress routine, numbered as Windows defines it.
    /// </summary>
    public enum MoveCallbackReason : uint
    {
        CHUNK_FINISHED = 0x00000000,
        STREAM_SWITCH = 0x00000001
    }

    /// <summary>
    /// What a MoveFileWithProgress progress routine answers, numbered as Windows defines it.
    /// </summary>
    public enum MoveCallbackAction : uint
    {
        PROGRESS_CONTINUE = 0,
        PROGRESS_CANCEL = 1
    }

    /// <summary>
    /// MoveFileWithProgress dwFlags bits, numbered as Windows defines them.
    /// </summary>
    [Flags]
    public enum MoveFileFlags : uint
    {
        MOVEFILE_REPLACE_EXISTING = 0x00000001,
        MOVEFILE_WRITE_THROUGH = 0x00000008
    }
}
