using System;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using log4net;

namespace MireZo.CommonLib
{
    /// <summary>
    /// Connection settings of the MireZo control database.
    /// </summary>
    public class Configuration
    {
        public string MySqlConnectionString { get; set; }
    }

    public class CommonNumConst
    {
        public static readonly int MYSQL_CONNECTIONTIMEOUT = 30;
        // Id meaning "not found"; AUTO_INCREMENT never gives 0, so a row inserted with it gets a new id.
        public static readonly int INSTANCELICENSE_DOESNT_EXIST = 0;
    }

    public class Common
    {
        /// <summary>
        /// "Class.Method" of the caller, for log lines.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetClassAndMethodName()
        {
            var method = new StackFrame(1).GetMethod();
            return method.DeclaringType.Name + "." + method.Name;
        }

        /// <summary>
        /// Reads the settings file beside this assembly (MireZo.CommonLib.dll.config); rethrow false
        /// only logs a failure and leaves the configuration as it was.
        /// </summary>
        public static void ReadAppConfiguration(ILog _log, ref Configuration configuration, bool rethrow)
        {
            try
            {
                var settings = ConfigurationManager.OpenExeConfiguration(typeof(Common).Assembly.Location).AppSettings.Settings;
                configuration.MySqlConnectionString = settings["MySqlConnectionString"].Value;
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("Exception in {0}: {1}", GetClassAndMethodName(), e.ToString()));
                }
                if (rethrow)
                    throw;
            }
        }
    }
}
