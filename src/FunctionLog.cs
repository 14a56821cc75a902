/*
 * Scopes the logging of one function call: the constructor opens a native context through
 * LogCTX.ETLOG_FUNC, the level methods add messages to that context, and an EXIT method closes it
 * through ETLOG_FUNC_END with a return value and parameters. The exception helpers keep exception
 * details and an HResult in fields that the closing call reports later, so EXCEPT must run before
 * EXIT for them to appear. The level and exit methods check for a non-null handler and the static
 * LogCTX.logEnabled flag, and a context of IntPtr.Zero makes the LogCTX calls write nothing.
 */
using System;
using System.Collections.Generic;

namespace SACLogNET
{
    //Events --level param-- 
    //VERB=-1,
    //INFO=0,
    //WARN=1,
    //ERR=2,

    public class FunctionLog : IDisposable
    {
        /// <summary>
        /// Values match the native level numbers; a message is written when the global
        /// LogCTX.logLevel is at or below its value, so a level of 0 shows INFO, WARN and ERR but
        /// not VERB.
        /// </summary>
        public enum logLevel
        {
            logLevel_VERB = -1,
            logLevel_INFO = 0,
            logLevel_WARN = 1,
            logLevel_ERR = 2,
        };

        public bool IsEnabled { get { return LogCTX.logEnabled; } }

        /// <summary>
        /// Native context handle returned by ETLOG_FUNC; it stays IntPtr.Zero when logging is off
        /// or entry failed.
        /// </summary>
        private IntPtr m_saclog_ctx = System.IntPtr.Zero;
        private LogCTX m_LogHandler;
        private string m_function;
        
        /// <summary>
        /// m_retValue is reported at exit unless EXIT_ERR passes its own value, and m_exParams,
        /// when set, is placed before the exit parameters.
        /// </summary>
        private int m_retValue;
        private object[] m_exParams;

        /// <summary>
        /// Entry is logged at the current global level, not at a level the caller picks; the whole
        /// body sits in a try, so a failure here is swallowed and construction does not throw.
        /// </summary>
        public FunctionLog(LogCTX moduleLogHandler, string function_name, params object[] param)
        {
            try
            {
                m_function = function_name;
                m_LogHandler = moduleLogHandler;
                if (m_LogHandler != null)
                {
                    m_saclog_ctx = m_LogHandler.ETLOG_FUNC(LogCTX.logLevel, m_function, param);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only records the values; nothing is logged until an EXIT call passes them to leaveFunc.
        /// </summary>
        public void setRetValue(int retVal, params object[] errParams)
        {
            m_retValue = retVal;
            m_exParams = errParams;       
        }

        public void EXIT()
        {
            leaveFunc(null, null);
            Dispose();
        }

        public void EXIT(params object[] param)
        {
            leaveFunc(null, param);
            Dispose();
        }
        
        public void EXIT_ERR(int retVal, params object[] param)
        {
            leaveFunc(retVal, param);
            Dispose();
        }

        public void VERB(string capture, params object[] param)
        {
            // With logLevel 1 (WARN), VERB and INFO are dropped while WARN and ERR pass.
            if (m_LogHandler != null && LogCTX.logEnabled && LogCTX.logLevel <= (int)logLevel.logLevel_VERB)
            {
                m_LogHandler.ETLOG(m_saclog_ctx, capture, param);
            }
        }

        public void INFO(string capture, params object[] param)
        {
            if (m_LogHandler != null && LogCTX.logEnabled && LogCTX.logLevel <= (int)logLevel.logLevel_INFO)
            {
                m_LogHandler.ETLOG(m_saclog_ctx, capture, param);
            }
        }

        public void WARN(string capture, params object[] param)
        {
            if (m_LogHandler != null && LogCTX.logEnabled && LogCTX.logLevel <= (int)logLevel.logLevel_WARN)
            {
                m_LogHandler.ETLOG(m_saclog_ctx, capture, param);
            }
        }

        public void ERR(string capture, params object[] param)
        {
            if (m_LogHandler != null && LogCTX.logEnabled && LogCTX.logLevel <= (int)logLevel.logLevel_ERR)
            {
                m_LogHandler.ETLOG(m_saclog_ctx, capture, param);
            }
        }

        /// <summary>
        /// Builds the exception pairs, keeps them and the HResult for the later EXIT, and also
        /// writes them at once as an ERR message with the caption "Exception".
        /// </summary>
        public void EXCEPT(Exception ex, params object[] param)
        {
            try
            {
                if (ex != null && m_LogHandler != null && LogCTX.logEnabled)
                {
                    m_exParams = GetErrParams(ex, param);
                    m_retValue = ex.HResult;
                    this.ERR("Exception", m_exParams);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Goes down only one level: a wrapped exception is replaced by its InnerException, but
        /// deeper inner exceptions are not followed, and a null ex ends up in the empty catch.
        /// </summary>
        public void EXCEPT_INNER(Exception ex, params object[] param)
        {
            try
            {
                if (ex.InnerException != null)
                {
                    this.EXCEPT(ex.InnerException, param);
                }
                else
                {
                    this.EXCEPT(ex, param);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Logs the exception at once but clears the stored return value and pairs, so a later EXIT
        /// reports a return of 0 and none of these details.
        /// </summary>
        public void EXCEPT_AND_CONTINUE(string capture, Exception ex, params object[] param)
        {
            if (ex != null && m_LogHandler != null && LogCTX.logEnabled)
            {
                object[] eParams = GetErrParams(ex, param);

                this.ERR(capture, eParams);
                m_retValue = 0;
                m_exParams = null;
            }
        }

        /// <summary>
        /// Produces a flat name/value list of four fixed pairs followed by the caller's items; with
        /// param {"id", 5} the result has 10 items ending in "id", 5.
        /// </summary>
        private static object[] GetErrParams(Exception ex, params object[] param)
        {
            var exParams = new List<object>()
            {
                "Exception", ex.Message,
                "StackTrace", ex.StackTrace,
                "TargetSite", ex.TargetSite,
                "HResult", ex.HResult
            };

            if (param != null && param.Length > 0)
            {
                exParams.AddRange(param);
            }
            return exParams.ToArray();
        }

        /// <summary>
        /// Puts the stored exception pairs first; with m_exParams {"a",1} and param {"b",2} the
        /// native call gets {"a",1,"b",2}, and the return value is retVal ?? m_retValue.
        /// </summary>
        private void leaveFunc(int? retVal, params object[] param)
        {
            try
            {

                if (m_LogHandler != null && LogCTX.logEnabled)
                {
                    object[] logParams = null;
                    int retValue = retVal ?? m_retValue;

                    if (param != null && param.Length > 0)
                    {
                        if (m_exParams != null && m_exParams.Length >0)
                        {
                            var args = new List<object>(m_exParams);
                            args.AddRange(param);
                            logParams = args.ToArray();
                        }
                        else
                        {
                            logParams = param;
                        }
                    }
                    else
                    {
                        logParams = m_exParams;
                    }

                    m_LogHandler.ETLOG_FUNC_END(m_saclog_ctx, retValue, logParams);
                }
            }
            catch (Exception)
            {
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // Para detectar llamadas redundantes

        /// <summary>
        /// Only sets the flag once; the native context is not released here, so closing it depends
        /// on an EXIT call having reached ETLOG_FUNC_END.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // Se agrega este código para implementar correctamente el patrón descartable.
        public void Dispose()
        {
            // No cambie este código. Coloque el código de limpieza en el anterior Dispose(bool disposing).
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
