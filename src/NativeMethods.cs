/*
 * Declares the native logging entry points as stdcall imports from one DLL; names are passed as
 * char arrays that callers end with '\0'.
 */
using System;
using System.Runtime.InteropServices;

namespace SACLogNET
{
    internal static class NativeMethods
    {
        const string SACLOG = "SACLog.dll";
        [DllImportAttribute(SACLOG, EntryPoint = "SacLogStructProc", CallingConvention = CallingConvention.StdCall)]
        public static extern void SacLogStructProc(IntPtr ctx, IntPtr data, int size);

        /// <summary>
        /// Returns the context handle that the Execute, Output, Buffer and Number calls take;
        /// LogCTX passes '\0' as the last argument.
        /// </summary>
        [DllImportAttribute(SACLOG, EntryPoint = "etLogEnterFunction_PrepareEx", CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr etLogEnterFunction_PrepareEx(int level, [MarshalAs(UnmanagedType.LPArray)] char[] module, [MarshalAs(UnmanagedType.LPArray)] char[] function, char type);

        /// <summary>
        /// Writes the function entry after its parameters have been attached to the prepared
        /// context.
        /// </summary>
        [DllImportAttribute(SACLOG, EntryPoint = "etLogEnterFunction_Execute", CallingConvention = CallingConvention.StdCall)]
        public static extern void etLogEnterFunction_Execute(IntPtr ctx);

        /// <summary>
        /// Closes the context with the given return value; ETLOG_FUNC_END passes this call's own
        /// result back.
        /// </summary>
        [DllImportAttribute(SACLOG, EntryPoint = "etLogLeaveFunction_Execute", CallingConvention = CallingConvention.StdCall)]
        public static extern int etLogLeaveFunction_Execute(IntPtr ctx, int rv);

        [DllImportAttribute(SACLOG, EntryPoint = "etLogOutput_Execute", CallingConvention = CallingConvention.StdCall)]
        public static extern void etLogOutput_Execute(IntPtr ctx, [MarshalAs(UnmanagedType.LPArray)] char[] caption);

        /// <summary>
        /// Data is an unmanaged pointer owned by the caller, and size is its byte count without any
        /// terminator.
        /// </summary>
        [DllImportAttribute(SACLOG, EntryPoint = "etLogBuffer", CallingConvention = CallingConvention.StdCall)]
        public static extern int etLogBuffer(IntPtr ctx, [MarshalAs(UnmanagedType.LPArray)] char[] name, UInt32 type, IntPtr data, int size);

        /// <summary>
        /// The type argument carries a log_* code, possibly with the top bit set by a "#" name.
        /// </summary>
        [DllImportAttribute(SACLOG, EntryPoint = "etLogNumber", CallingConvention = CallingConvention.StdCall)]
        public static extern int etLogNumber(IntPtr ctx, [MarshalAs(UnmanagedType.LPArray)] char[] name, UInt32 type, UInt32 value);

        [DllImportAttribute(SACLOG, EntryPoint = "etLogNumber64", CallingConvention = CallingConvention.StdCall)]
        public static extern int etLogNumber64(IntPtr ctx, [MarshalAs(UnmanagedType.LPArray)] char[] name, UInt32 type, UInt64 value);

        [DllImportAttribute(SACLOG, EntryPoint = "etLogStruct", CallingConvention = CallingConvention.StdCall)]
        public static extern int etLogStruct(IntPtr ctx, [MarshalAs(UnmanagedType.LPArray)] char[] name, IntPtr func, IntPtr data, int size);

        /// <summary>
        /// LogCTX passes a null context and treats a result of 1 as enabled.
        /// </summary>
        [DllImportAttribute(SACLOG, EntryPoint = "etLogEnable", CallingConvention = CallingConvention.StdCall)]
        public static extern int etLogEnable(IntPtr ctx, int on);

        /// <summary>
        /// The result is stored as LogCTX.logLevel and compared against the FunctionLog.logLevel
        /// values.
        /// </summary>
        [DllImportAttribute(SACLOG, EntryPoint = "etLogLevel", CallingConvention = CallingConvention.StdCall)]
        public static extern int etLogLevel();
    }
}
