/*
 * Component record marshalled as a sequential ANSI struct: two fixed 64-char names, an installed
 * flag, and new and installed versions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace ClientUpdateTool
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "CommentTypo")]
    [SuppressMessage("ReSharper", "StringLiteralTypo")]
    [SuppressMessage("ReSharper", "PublicConstructorInAbstractClass")]
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
    public struct VUpdateComponent
    {
        /// <summary>
        /// ByValTStr with SizeConst 64 stores the string inline and allows at most 63 characters
        /// plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)]
        public string mName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=64)]
        public string mGroupName;
        /// <summary>
        /// U1 marshals the bool as a single byte instead of a 4-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool isInstalled;
        public VUpdateVersionInfo mNewVersion;
        public VUpdateVersionInfo mInstalledVersion;
    }
}
