using System;
using System.Data;
using log4net;
using MySql.Data.MySqlClient;
using MireZo.CommonLib;
using MireZo.CommonLib.Enums;

namespace MireZo.LicenseLib.Utils
{
    /// <summary>
    /// Connection and lookups in the control database. The trailing bool of each method is
    /// rethrow: true lets an exception go on to the caller, false logs it and gives the
    /// not-found value (null, "" or INSTANCELICENSE_DOESNT_EXIST).
    /// </summary>
    public class MySqlMireZo
    {
        public static MySqlConnection ConnectMySql(Configuration configuration, ILog _log, bool rethrow)
        {
            MySqlConnection connection = null;
            try
            {
                connection = new MySqlConnection(configuration.MySqlConnectionString);
                connection.Open();
                return connection;
            }
            catch (Exception e)
            {
                if (connection != null)
                    connection.Dispose();
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("Exception in {0}: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }
                if (rethrow)
                    throw;
                return null;
            }
        }

        public static int GetInstanceIdFromDB(ILog _log, MySqlConnection connection, string instanceName, bool rethrow)
        {
            return ToId(QueryValue(_log, connection, null, "SELECT InstanceID FROM control.Instances WHERE InstanceName = ?Value LIMIT 1", instanceName, rethrow));
        }

        public static int GetInstanceIdFromDB(ILog _log, Configuration configuration, string instanceName, bool rethrow)
        {
            return ToId(QueryValue(_log, null, configuration, "SELECT InstanceID FROM control.Instances WHERE InstanceName = ?Value LIMIT 1", instanceName, rethrow));
        }

        public static string GetInstanceNameFromDB(ILog _log, int instanceID, bool rethrow)
        {
            return Convert.ToString(QueryValue(_log, null, null, "SELECT InstanceName FROM control.Instances WHERE InstanceID = ?Value", instanceID, rethrow));
        }

        public static int GetInstanceLicenseExists(ILog _log, string instanceName, bool rethrow)
        {
            return ToId(QueryValue(_log, null, null, "SELECT LicenseID FROM control.Licenses WHERE InstanceName = ?Value LIMIT 1", instanceName, rethrow));
        }

        /// <summary>
        /// Unknown when the GlobalParams row 'InstallationType' is missing or holds no type name.
        /// </summary>
        public static InstallationType GetInstallationType(ILog _log)
        {
            string value = Convert.ToString(QueryValue(_log, null, null, "SELECT ParamValue FROM control.GlobalParams WHERE ParamName = ?Value", "InstallationType", false));
            if (Enum.IsDefined(typeof(InstallationType), value))
                return (InstallationType)Enum.Parse(typeof(InstallationType), value);
            return InstallationType.Unknown;
        }

        /// <summary>
        /// Runs a one-value query on the connection when it is open, else on a connection of its
        /// own from the configuration (read from the settings file when none is given).
        /// </summary>
        private static object QueryValue(ILog _log, MySqlConnection connection, Configuration configuration, string sql, object value, bool rethrow)
        {
            MySqlConnection ownConnection = null;
            try
            {
                if (connection == null || connection.State != ConnectionState.Open)
                {
                    if (configuration == null)
                    {
                        configuration = new Configuration();
                        Common.ReadAppConfiguration(null, ref configuration, true);
                    }
                    // Both rethrow, so a failure is logged once, by the catch below.
                    connection = ownConnection = ConnectMySql(configuration, null, true);
                }
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.CommandTimeout = CommonNumConst.MYSQL_CONNECTIONTIMEOUT;
                    cmd.Parameters.AddWithValue("?Value", value);
                    return cmd.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("Exception in {0}: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }
                if (rethrow)
                    throw;
                return null;
            }
            finally
            {
                if (ownConnection != null)
                    ownConnection.Dispose();
            }
        }

        private static int ToId(object value)
        {
            return (value == null || value is DBNull) ? CommonNumConst.INSTANCELICENSE_DOESNT_EXIST : Convert.ToInt32(value);
        }
    }
}
