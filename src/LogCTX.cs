/*
 * Connects managed calls to the native logging library. Static Init copies the native level and
 * enable flag into shared static fields, and each instance holds a module name that labels its
 * function contexts. ETLOG_FUNC opens a context and logs the entry parameters, ETLOG adds a
 * captioned message to it, and ETLOG_FUNC_END logs the exit parameters and closes it with a return
 * value. Parameters travel as a flat name, value, name, value array, which LogNameValuePairs turns
 * into native number or buffer calls according to each value's type; strings and byte arrays are
 * copied to unmanaged memory that is freed after each pair. A missing library or entry point turns
 * the static enable flag off instead of throwing.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace SACLogNET
{
    public class LogCTX
    {
        #region DATA_TYPES
        /// <summary>
        /// Type codes sent with each value; LogNameValuePairs ORs one of them with a 0x80000000
        /// flag when the name starts with "#".
        /// </summary>
        const UInt32 log_NULL = 0;
        const UInt32 log_INT = 1;
        const UInt32 log_UINT = 2;
        const UInt32 log_HEX = 3;
        const UInt32 log_DOUBLE = 4;
        const UInt32 log_BOOL = 5;
        const UInt32 log_STRUCT = 6;
        const UInt32 log_ENDSTRUCT = 7;
        const UInt32 log_CHARS = 8;
        const UInt32 log_BYTES = 9;
        const UInt32 log_WORDS = 10;
        const UInt32 log_DWORDS = 11;
        const UInt32 log_CHARS_sensitive = 13;//1101
        const UInt32 log_BYTES_sensitive = 14;//1110


        const UInt32 log_VECTOR = 100;
        const UInt32 log_WCHARS = 101;
        const UInt32 log_PTR = 102;
        
        #endregion

        //Default SACLog default level is VERBOSE
        public static int logLevel = (int)FunctionLog.logLevel.logLevel_VERB;
        /// <summary>
        /// Shared by every LogCTX and FunctionLog; it stays false until Init succeeds and is set
        /// back to false whenever the library or a native entry point cannot be found.
        /// </summary>
        public static bool logEnabled = false;

        private string saclog_moduleName;

        public bool IsEnabled { get { return LogCTX.logEnabled; } }

        /// <summary>
        /// Replaces the shared level with the native level and enables native logging with a null
        /// context; logging counts as enabled only when the native call returns exactly 1.
        /// </summary>
        public static bool Init()
        {
            logLevel = NativeMethods.etLogLevel();
            logEnabled = (NativeMethods.etLogEnable(System.IntPtr.Zero, 1) == 1);
            return logEnabled;
        }

        /// <summary>
        /// Uses a throwaway logger whose module gets the prefix "EXCEPTION_", so module "Net" logs
        /// under "EXCEPTION_Net"; a null or empty function name becomes "function".
        /// </summary>
        public static void WriteException(Exception ex, string module, string function)
        {
            LogCTX exLogger = new LogCTX("EXCEPTION_" + module);
            var exLog = new FunctionLog(exLogger, !string.IsNullOrEmpty(function) ? function : "function");                
            exLog.EXCEPT(ex);
            exLog.EXIT();
        }

        /// <summary>
        /// Passes the on/off value to the native side and keeps the shared flag in step with what
        /// the call returns.
        /// </summary>
        public static void enableLog(int on)
        {
            NativeMethods.etLogEnable(System.IntPtr.Zero, on);
            logEnabled = (NativeMethods.etLogEnable(System.IntPtr.Zero, on) == 1);
        }

        /// <summary>
        /// Each new instance calls Init again, so creating a logger refreshes the shared level and
        /// enable flag for all loggers; when Init throws, the module name is left unset.
        /// </summary>
        public LogCTX(string module)
        {
            try
            {
                Init();
                this.saclog_moduleName = module;
            }
            catch (EntryPointNotFoundException)
            {
                LogCTX.logEnabled = false;
            }
            catch (DllNotFoundException)
            {
                LogCTX.logEnabled = false;
            }
            catch (Exception)
            {
                LogCTX.logEnabled = false;
            }
        }

        /// <summary>
        /// Changes the label used by later ETLOG_FUNC calls; contexts that are already open keep
        /// the name they were prepared with.
        /// </summary>
        public void ETLOG_MODULE(string module)
        {
            this.saclog_moduleName = module;
        }

        /// <summary>
        /// Adds a terminating '\0' for the native side, so "abc" becomes 4 chars. A null text
        /// returns null.
        /// </summary>
        private static char[] StringToCharArray(string text)
        {
            try
            {
                char[] chars = new char[text.Length + 1];
                var temp = text.ToCharArray();
                temp.CopyTo(chars, 0);
                //Add end of string char
                chars[text.Length] = '\0';

                return chars;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Walks the array two items at a time, with even slots as names and odd slots as values;
        /// an odd-length array logs its last name with the value "NULL".
        /// </summary>
        private static void LogNameValuePairs(IntPtr saclog_ctx, params object[] param)
        {
            try
            {
                IntPtr bufPtr = IntPtr.Zero;
                int count = 0;
                UInt32 type = 0;
                string dataType = null;

                if (param != null && param.Length > 0)
                {
                    for (int i = 0; i < param.Length; i += 2)
                    {
                        bufPtr = IntPtr.Zero;
                        count = 0;

                        try
                        {
                            // A null name throws here, which ends this pair and every later pair
                            // through the outer catch.
                            string valName = param[i].ToString();
                            string valData = null;
                            // A leading "#" stays part of the logged name and only adds the top
                            // bit to the type code.
                            if (valName.StartsWith("#"))
                            {
                                type = 0x80000000;
                            }
                            else
                                type = 0;

                            if (i < param.Length - 1)
                            {
                                // A null value is logged as the four-character string "NULL",
                                // because dataType "NULL" falls into the default case.
                                if (param[i + 1] != null)
                                {
                                    valData = param[i + 1].ToString();
                                    dataType = param[i + 1].GetType().FullName;
                                }
                                else
                                {
                                    valData = "NULL";
                                    dataType = "NULL";
                                }
                            }
                            else
                            {
                                valData = "NULL";
                                dataType = "NULL";
                            }

                            char[] charName = StringToCharArray(valName);

                            switch (dataType)
                            {
                                case "System.Int32":
                                    // In an unchecked context an Int32 of -1 reaches the native
                                    // side as 0xFFFFFFFF; Int64 values go through the 64-bit call
                                    // with the same log_INT code.
                                    NativeMethods.etLogNumber(saclog_ctx, charName, type | log_INT, (UInt32)Convert.ToInt32(param[i + 1]));
                                    break;
                                case "System.Int64":
                                    NativeMethods.etLogNumber64(saclog_ctx, charName, type | log_INT, (UInt64)Convert.ToInt64(param[i + 1]));
                                    break;
                                // An empty string gives IntPtr.Zero and a count of 0 instead of an
                                // allocation.
                                case "System.String":
                                    bufPtr = GetUTF8Unmanaged(valData, out count);
                                    NativeMethods.etLogBuffer(saclog_ctx, charName, type | log_CHARS, bufPtr, count);
                                    break;
                                case "System.Byte[]":
                                    bufPtr = GetByteArrayUnmanaged((Byte[])param[i + 1]);
                                    // The length is sent only when a copy was made, so an empty
                                    // array is logged with a null pointer and a size of 0.
                                    NativeMethods.etLogBuffer(saclog_ctx, charName, type | log_BYTES, bufPtr, bufPtr != System.IntPtr.Zero ? ((Byte[])param[i + 1]).Length : 0);
                                    break;
                                // Any other type, such as bool or double, is logged as the UTF-8
                                // text of its ToString().
                                default:
                                    bufPtr = GetUTF8Unmanaged(valData, out count);
                                    NativeMethods.etLogBuffer(saclog_ctx, charName, type | log_CHARS, bufPtr, count);
                                    break;
                            }
                        }
                        finally
                        {
                            // Frees this pair's unmanaged copy before the next pair, even when the
                            // native call throws.
                            if (bufPtr != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(bufPtr);
                                bufPtr = IntPtr.Zero;
                            }
                        }
                    }
                }
            }
            catch (EntryPointNotFoundException)
            {
                LogCTX.logEnabled = false;
            }
            catch (DllNotFoundException)
            {
                LogCTX.logEnabled = false;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The pairs are attached to the context before the caption is output, so they appear with
        /// that message; a Zero context from a failed entry skips the whole call.
        /// </summary>
        internal void ETLOG(IntPtr saclog_ctx, string capture, params object[] param)
        {
            if (LogCTX.logEnabled && saclog_ctx != System.IntPtr.Zero)
            {
                try
                {
                    char[] captionSac = StringToCharArray(capture);
                    LogNameValuePairs(saclog_ctx, param);
                    NativeMethods.etLogOutput_Execute(saclog_ctx, captionSac);
                }
                catch (EntryPointNotFoundException)
                {
                    LogCTX.logEnabled = false;
                }
                catch (DllNotFoundException)
                {
                    LogCTX.logEnabled = false;
                }
                catch { }
            }
        }
        /// <summary>
        /// Returns a null-terminated UTF-8 copy whose size does not count the terminator: "abc"
        /// allocates 4 bytes and reports a size of 3. The caller owns the memory and frees it with
        /// Marshal.FreeHGlobal.
        /// </summary>
        private static IntPtr GetUTF8Unmanaged(string sData, out int size)
        {
            size = 0;
            if (sData == null || sData.Length == 0)
            {
                return System.IntPtr.Zero;
            }
       
            try
            {
                byte[] bData = Encoding.UTF8.GetBytes(sData);
                IntPtr unmanagedData = Marshal.AllocHGlobal(bData.Length + 1);
                Marshal.Copy(bData, 0, unmanagedData, bData.Length);
                Marshal.WriteByte(unmanagedData, bData.Length, 0);
                size = bData.Length;
                return unmanagedData;
            }       
            catch { }

            return System.IntPtr.Zero;
        }

        /// <summary>
        /// Copies the bytes with no terminator; the caller frees the result with
        /// Marshal.FreeHGlobal.
        /// </summary>
        private static IntPtr GetByteArrayUnmanaged(Byte[] bData)
        {
            if (bData == null || bData.Length == 0)
            {
                return System.IntPtr.Zero;
            }
            try
            {
                IntPtr data = Marshal.AllocHGlobal(bData.Length);
                Marshal.Copy(bData, 0, data, bData.Length);
                return data;
            }
            catch { }
            return System.IntPtr.Zero;
        }

        /// <summary>
        /// Labels the context with the module, the function and the managed thread id, so module
        /// "Net", function "Open" on thread 7 gives "Net::Open[MTID 7]". Prepare runs first, then
        /// the pairs are attached, then Execute; the result is IntPtr.Zero when logging is off or
        /// preparation fails.
        /// </summary>
        public IntPtr ETLOG_FUNC(int level, string func, params object[] param)
        {
            IntPtr ctx = System.IntPtr.Zero;
            if (LogCTX.logEnabled)
            {
                try
                {
                    int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    char[] functionName = StringToCharArray(this.saclog_moduleName + "::" + func + "[MTID " + threadID.ToString() + "]");
                    char[] moduleName = StringToCharArray(this.saclog_moduleName);
                    ctx = NativeMethods.etLogEnterFunction_PrepareEx(level, moduleName, functionName, '\0');
                    LogNameValuePairs(ctx, param);
                    NativeMethods.etLogEnterFunction_Execute(ctx);
                }
                catch (EntryPointNotFoundException)
                {
                    LogCTX.logEnabled = false;
                }
                catch (DllNotFoundException)
                {
                    LogCTX.logEnabled = false;
                }
                catch { }
            }

            return ctx;
        }
        /// <summary>
        /// Returns 0 when logging is off or the context is Zero, otherwise the native leave result;
        /// the exit pairs are logged before the context is closed.
        /// </summary>
        public int ETLOG_FUNC_END(IntPtr saclog_ctx, int retVal, params object[] param)
        {
            int ret = 0;
            if (LogCTX.logEnabled && saclog_ctx != System.IntPtr.Zero)
            {
                try
                {
                    LogNameValuePairs(saclog_ctx, param);
                    ret = NativeMethods.etLogLeaveFunction_Execute(saclog_ctx, retVal);
                }
                catch (EntryPointNotFoundException)
                {
                    LogCTX.logEnabled = false;
                }
                catch (DllNotFoundException)
                {
                    LogCTX.logEnabled = false;
                }
                catch { }
            }
            return ret;
        }
    }
}
