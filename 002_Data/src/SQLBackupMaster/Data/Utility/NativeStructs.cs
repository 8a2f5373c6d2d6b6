using System;
using System.Runtime.InteropServices;

namespace SQLBackupMaster.Data.Utility
{
    /// <summary>
    /// Native POINT structure, as Windowplacement holds it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Native RECT structure, as Windowplacement holds it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
