/*
 * Four-part version number laid out sequentially for native interop, with each part an unsigned
 * 16-bit value, 8 bytes in total.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace ClientUpdateTool
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "CommentTypo")]
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    public struct VUpdateVersionInfo
    {
        /// <summary>
        /// U2 fixes each field at two bytes in the native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public ushort mMajor;
        [MarshalAs(UnmanagedType.U2)]
        public ushort mMinor;
        [MarshalAs(UnmanagedType.U2)]
        public ushort mBuild;
        [MarshalAs(UnmanagedType.U2)]
        public ushort mPatchlevel;
    }
}
