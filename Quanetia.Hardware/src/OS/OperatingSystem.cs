/*
 * Reports whether Windows is 64-bit or 32-bit by combining the process pointer size with the
 * kernel32 IsWow64Process call. That function is looked up at run time through LoadLibrary and
 * GetProcAddress. Is32BitProcessOn64BitProcessor repeats the lookup and the call on every use. It
 * answers false whenever the function is missing or the call fails, so the public checks then rely
 * on IntPtr.Size alone.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics; 

namespace Quanetia.Hardware.OS
{
    public class OperatingSystem
    {
        /// <summary>
        /// Determines whether the operating system is 64 Bit.
        /// </summary>
        public static bool Is64Bit()
        {
            // A 64-bit process, or a 32-bit process running under WOW64, means a 64-bit OS.
            if (IntPtr.Size == 8 || Is32BitProcessOn64BitProcessor())
                return true;

            return false;
        }

        /// <summary>
        /// Determines whether the process runs on a 64 Bit Operating system
        /// </summary>
        public static bool Is32BitOn64Bit()
        {
            // True for a process with 8-byte pointers, or for a process with 4-byte pointers that
            // IsWow64Process reports as running under WOW64.
            if (IntPtr.Size == 8 ||
                (IntPtr.Size == 4 && Is32BitProcessOn64BitProcessor()))
                return true;

            return false;
        }

        /// <summary>
        /// Determines whether the operating system is 32 Bit.
        /// </summary>
        public static bool Is32Bit()
        {
            // Only a process with 4-byte pointers that is not under WOW64 counts as 32-bit, and a
            // failed lookup also ends up here.
            if (IntPtr.Size == 4 && !Is32BitProcessOn64BitProcessor())
                return true;

            return false;
        }

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string libraryName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hwnd, string procedureName);

        
        private delegate bool IsWow64ProcessDelegate([In] IntPtr handle, [Out] out bool isWow64Process);

        private static IsWow64ProcessDelegate GetIsWow64ProcessDelegate()
        {
            IntPtr handle = LoadLibrary("kernel32");

            if (handle != IntPtr.Zero)
            {
                IntPtr fnPtr = GetProcAddress(handle, "IsWow64Process");

                if (fnPtr != IntPtr.Zero)
                {
                    // Wraps the native export in the managed delegate so it can be called with the
                    // current process handle.
                    return (IsWow64ProcessDelegate)Marshal.GetDelegateForFunctionPointer(fnPtr, typeof(IsWow64ProcessDelegate));
                }
            }

            return null;
        }

        private static bool Is32BitProcessOn64BitProcessor()
        {
            IsWow64ProcessDelegate fnDelegate = GetIsWow64ProcessDelegate();

            if (fnDelegate == null)
            {
                return false;
            }

            bool isWow64;
            // A false return means the native call failed, and isWow64 is then ignored.
            bool retVal = fnDelegate.Invoke(Process.GetCurrentProcess().Handle, out isWow64);

            if (retVal == false)
            {
                return false;
            }

            return isWow64;
        }

    }
}
