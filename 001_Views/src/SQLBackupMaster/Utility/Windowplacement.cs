/*
 * Mirrors the Win32 WINDOWPLACEMENT layout in sequential field order, so it can cross into native
 * window placement calls and be serialized.
 */
using System;
using System.Runtime.InteropServices;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.Utility
{
	/// <summary>
	/// Native windowplacement WINDOWPLACEMENT structure
	/// http://msdn.microsoft.com/en-us/library/windows/desktop/ms632611(v=vs.85).aspx
	/// </summary>
    [StructLayout(LayoutKind.Sequential)]
	[Serializable]
	public struct Windowplacement
	{
		/// <summary>
		/// Byte size of the structure, which Win32 expects the caller to set.
		/// </summary>
		public int length;
		public int flags;
		public int showCmd;
		public POINT minPosition;
		public POINT maxPosition;
		public RECT normalPosition;
	}
}
