using System;
using System.Runtime.InteropServices;

namespace ShellDll
{
    /// <summary>
    /// The shell structures and flags that the COM interfaces and the file browser name.
    /// </summary>
    public static class ShellAPI
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct STATSTG
        {
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FORMATETC
        {
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct STGMEDIUM
        {
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CMINVOKECOMMANDINFOEX
        {
        }

        [Flags]
        public enum CMF : uint
        {
        }

        [Flags]
        public enum GCS : uint
        {
        }
    }

    /// <summary>
    /// One item of the shell namespace.
    /// </summary>
    public class ShellItem
    {
    }

    /// <summary>
    /// A stream of a shell item's data.
    /// </summary>
    public interface IStream
    {
    }

    /// <summary>
    /// The storage of a shell folder.
    /// </summary>
    public interface IStorage
    {
    }
}
