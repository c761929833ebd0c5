/*
 * Declares the two entry points of the native OLCoreWrapper.dll through which the backup engine
 * reports its state. Each takes a managed delegate that the engine calls back with the current
 * step or with progress counts. Both use the cdecl calling convention, and text arrives as a
 * pointer that callers read as a UTF-16 string.
 */
namespace ZaldeNix
{
    using System;
    using System.Runtime.InteropServices;

    public class OLCoreHandler
    {
        /// <summary>
        /// The status code arrives as an int, which the receiver casts to KD_last_status_code.
        /// </summary>
        public delegate void GetStepCallBack(IntPtr lastStatus, int last_status_code);

        public delegate void NotifyProgessInfoCallBack(
            int totalProgress,
            int estimateBackupFilesCount,
            int currentBackedUpFilesCount,
            IntPtr lastStatusFileType);

        [DllImport(
            "OLCoreWrapper.dll",
            EntryPoint = "GetCurrentStep",
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetCurrentStep(
            [MarshalAs(UnmanagedType.FunctionPtr)]
            GetStepCallBack ProgressInfo);

        [DllImport(
            "OLCoreWrapper.dll",
            EntryPoint = "GetProgressStatus",
            CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetProgressStatus(
            [MarshalAs(UnmanagedType.FunctionPtr)]
            NotifyProgessInfoCallBack ProgressInfo);
    }
}
