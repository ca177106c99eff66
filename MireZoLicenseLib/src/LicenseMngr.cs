/*
 * Reads licence keys and instance health values from a MySQL database, derives whether an instance
 * is active or expired, decides whether a new instance may be added, and writes licences and
 * health flags back. Every public method follows the same pattern: InitLicenseMngr opens or
 * creates the one connection held in a static field, the SQL runs on it, and CloseLicenseMngr
 * closes it in a finally block. Methods also call each other, and each callee closes that shared
 * connection on exit. So a caller that still needs the database runs InitLicenseMngr again after
 * such a call. Results come back as LicenseLibRetVal codes plus out parameters. Exceptions are
 * generally logged and mapped to codes, except that GetLicense rethrows after logging.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using MySql.Data.MySqlClient;
using MireZo.CommonLib;
using MireZo.CommonLib.Enums;
using log4net;

namespace MireZo.LicenseLib
{
    /// <summary>
    /// All state is static, so every caller in the process shares the same connection and
    /// configuration objects and nothing is instantiated. The connection object is kept after
    /// CloseLicenseMngr, so the next InitLicenseMngr only has to reopen it instead of reading
    /// configuration and connecting again.
    /// </summary>
    public class LicenseMngr
    {

        #region Public Parameters - Constant and Members

        // Public members
        public static MySqlConnection m_mySqlConnection;
        /// <summary>
        /// Filled by InitLicenseMngr just before the first connection is made, and later passed to
        /// GetInstanceIdFromDB by the UpdateInstanceHealth overloads. It is only replaced while
        /// m_mySqlConnection is null, so once a connection exists the configuration is not read
        /// again.
        /// </summary>
        public static Configuration appConfiguration;

        #endregion

        #region Public Functions - Interface
        // ***********************************************************
        private static bool InitLicenseMngr(ILog _log)
        // ***********************************************************
        {
            // Returns true when the shared connection can be used. When a connection object
            // already exists it is reopened if needed. That Open call sits outside the try, so a
            // failure there surfaces as an exception rather than as false. Only when the field is
            // null (first use, or after a failed connect) are configuration and connection built
            // from scratch.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.Debug(">> " + Common.GetClassAndMethodName());
            }

            bool retVal = true;
            if (m_mySqlConnection != null)
            {
                // Any state other than Open is reopened here. This is what lets each public method
                // close the connection in its finally block and still find it usable on the next
                // call.
                if (m_mySqlConnection.State != ConnectionState.Open)
                {
                    m_mySqlConnection.Open();
                }

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug("<< " + Common.GetClassAndMethodName());
                }
                return retVal;
            }


            try
            {
                // The configuration is stored in the static field before connecting, so it stays
                // available to later calls that need it even when the fast path above is taken.
                appConfiguration = new Configuration();
                Common.ReadAppConfiguration(_log, ref appConfiguration, false);

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug("ReadAppConfiguration passed");
                }

                // A null result from ConnectMySql is treated as failure and leaves the field null,
                // so the next call goes through the full configuration-and-connect path again.
                m_mySqlConnection = Utils.MySqlMireZo.ConnectMySql(appConfiguration, _log, true);

                if (m_mySqlConnection != null)
                {
                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.Debug("ConnectMySql passed OK");
                    }
                }
                else
                {
                    retVal = false;
                }
            }
            catch (Exception e)
            {
                // Any exception from reading configuration or connecting is logged and reported as
                // false, so callers see the same result as for a null connection.
                retVal = false;
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("Exception in {0}: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }
            }

            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.Debug("<< " + Common.GetClassAndMethodName());
            }

            return retVal;
        }

        // ***********************************************************
        private static void CloseLicenseMngr()
        // ***********************************************************
        {
            // Closes the shared connection but neither disposes nor clears it, so InitLicenseMngr
            // can reopen the same object. Calling it when the connection is already closed, or
            // before any connection exists, does nothing. That makes the repeated calls from
            // nested finally blocks harmless.
            if ((m_mySqlConnection != null) && (m_mySqlConnection.State != ConnectionState.Closed))
            {
                m_mySqlConnection.Close();
            }

        }

        // ***********************************************************
        public static LicenseLibRetVal InstanceStatus(ILog _log, int instanceID, out InstanceLicenseStatus instanceLicenseStatus)
        // ***********************************************************
        {
            // Reads the stored health value of one instance row and maps it to a status. No
            // matching row leaves Unknown, a value equal to INSTANCEHEALTH_ACTIVE gives Active,
            // and any other value gives Expired. Any database exception also gives Expired. The
            // return code is Ok in all of these cases and differs only when InitLicenseMngr fails.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }
            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;

            // Unknown is what the caller receives when the query returns no row, for example for
            // an id that has no instance.
            instanceLicenseStatus = InstanceLicenseStatus.Unknown;

            // On init failure the method returns before the try, so CloseLicenseMngr does not run
            // and the out value stays Unknown.
            if (!InitLicenseMngr(_log))
            {
                licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;
                return licenseLibRetVal;
            }

            try
            {
                using (MySqlCommand cmd = m_mySqlConnection.CreateCommand())
                {
                    // The id goes into the SQL text through string.Format. Being an int, it can
                    // only contribute digits and a minus sign.
                    cmd.CommandText = string.Format(ConstLit.SQL_SELECT_INSTANCE_HEALTH
                                                    , instanceID);

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }

                    try
                    {
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            // Only the first row is read; any further rows are ignored.
                            if (rdr.Read())
                            {
                                int InstanceHealth = rdr.GetInt32(ConstLit.SQL_FIELD_INSTANCEHEALTH);
                                if (_log != null)
                                {
                                    if (_log.IsDebugEnabled)
                                        _log.DebugFormat("{0}{1}", "InstanceHealthFromDB = ", InstanceHealth.ToString());
                                }
                                // Only an exact match with the active constant counts as Active.
                                // Every other stored value, whatever it means elsewhere, is
                                // reported as Expired.
                                if (InstanceHealth == ConstNum.INSTANCEHEALTH_ACTIVE)
                                {
                                    instanceLicenseStatus = InstanceLicenseStatus.Active;
                                }
                                else
                                {
                                    instanceLicenseStatus = InstanceLicenseStatus.Expired;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while reading is reported as Expired rather than Unknown, so
                        // callers treat an unreadable health value like a lapsed licence.
                        instanceLicenseStatus = InstanceLicenseStatus.Expired;
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - Could not get Instance status details, InstanceId = {1}; Exception: {2}", Common.GetClassAndMethodName(), instanceID, e.ToString()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                instanceLicenseStatus = InstanceLicenseStatus.Expired;
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not get Instance status details, InstanceId = {1}; Exception: {2}", Common.GetClassAndMethodName(), instanceID, e.ToString()));
                }
            }
            finally
            {

                // Runs on every exit after a successful init, including both exception paths.
                CloseLicenseMngr();

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            return licenseLibRetVal;


        }


        // ***********************************************************
        public static LicenseLibRetVal InstanceStatus(ILog _log, string instanceName, out InstanceLicenseStatus instanceLicenseStatus)
        // ***********************************************************
        {
            // Name-based variant that resolves the instance id through GetInstanceIdFromDB and
            // hands it to the id overload. If the lookup itself throws, the status becomes Expired
            // while the return code stays Ok. Otherwise the code and status of the id overload are
            // passed back unchanged.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }
            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;

            instanceLicenseStatus = InstanceLicenseStatus.Unknown;

            try
            {
                int InstanceId = Utils.MySqlMireZo.GetInstanceIdFromDB(_log, m_mySqlConnection, instanceName, false);

                // Whatever id the lookup returned is passed on unchanged. If no instance row
                // carries it, the id overload reports Unknown.
                licenseLibRetVal = InstanceStatus(_log, InstanceId, out instanceLicenseStatus);
            }
            catch (Exception e)
            {
                instanceLicenseStatus = InstanceLicenseStatus.Expired;
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not get Instance status details, InstanceName = {1}; Exception: {2}", Common.GetClassAndMethodName(), instanceName, e.ToString()));
                }
            }
            finally
            {
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            return licenseLibRetVal;
        }


        // ***********************************************************
        public static SPLicense GetLicense(ILog _log, string instanceName)
        // ***********************************************************
        {
            // Looks up the licence key stored for the named instance. If there is none, it uses
            // the key stored under the all-instances name, and it returns null when neither query
            // finds a row. Unlike the other methods it rethrows after logging, so callers must
            // catch. The connection is closed in finally either way. Example: for a name without
            // its own row but with an all-instances row present, the second query supplies the
            // key.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }
            // An init failure returns null, the same value as "no licence found", so callers
            // cannot tell the two apart from the result alone.
            if (!InitLicenseMngr(_log))
            {
                return null;
            }
            try
            {
                using (MySqlCommand cmd = m_mySqlConnection.CreateCommand())
                {
                    // The instance name is escaped with MySqlHelper.EscapeString before it is
                    // formatted into the SQL text, and a null name is searched as an empty string.
                    cmd.CommandText = string.Format(ConstLit.SQL_SELECT_INSTANCE_KEY
                                                    , MySqlHelper.EscapeString(instanceName ?? string.Empty));

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }

                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        // A licence for the specific instance takes priority; the method returns
                        // here and the fallback query never runs.
                        if (rdr.Read())
                        {
                            string licenseKey = rdr.GetString(ConstLit.SQL_FIELD_LICENSEKEY);
                            SPLicense retVal = new SPLicense(licenseKey);
                            return retVal;
                        }
                    }

                    // The same command object is reused with new text for the fallback query. The
                    // first reader has already been disposed by its using block, which MySQL
                    // requires before another reader can run on the connection.
                    cmd.CommandText = string.Format(ConstLit.SQL_SELECT_INSTANCE_KEY
                                                    , ConstLit.DEF_LICENSE_ALLINSTANCESNAME);

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }
                    using (MySqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            string licenseKey = rdr.GetString(ConstLit.SQL_FIELD_LICENSEKEY);
                            SPLicense retVal = new SPLicense(licenseKey);
                            return retVal;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not get License details, InstanceName = {1}; Exception: {2}", Common.GetClassAndMethodName(), instanceName, e.ToString()));
                }
                // throw; keeps the original stack trace. InstanceStatusReal and
                // InstanceExpirationDateReal wrap their calls in try blocks to catch it.
                throw;
            }
            finally
            {
                CloseLicenseMngr();
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            // Reached when neither the instance's own name nor the all-instances name has a row.
            return null;

        }


        // ***********************************************************
        public static LicenseLibRetVal InstanceStatusReal(ILog _log, int instanceID, out InstanceLicenseStatus instanceLicenseStatus)
        // ***********************************************************
        {
            // Computes status from the licence key itself rather than from the stored health
            // column. The id is turned into a name, GetLicense fetches the instance or
            // all-instances licence, and LicenseTool.GetLicenseState judges it. The finally block
            // turns every non-Active result, including Unknown and errors, into Expired. So once
            // the name lookup succeeds, only Active or Expired can come out.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }
            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;

            instanceLicenseStatus = InstanceLicenseStatus.Unknown;

            // An empty name stops the method with GetInstanceNameFromDbFailed and leaves the
            // status Unknown. This return happens before the try, so the collapse to Expired in
            // the finally block does not apply to it.
            string InstanceName = Utils.MySqlMireZo.GetInstanceNameFromDB(_log, instanceID, true);
            if (InstanceName.Length == 0)
            {
                licenseLibRetVal = LicenseLibRetVal.GetInstanceNameFromDbFailed;
                return licenseLibRetVal;
            }


            try
            {

                // When no key is stored, GetLicense returns null and that null is passed to
                // GetLicenseState as it is. GetLicense also closes the shared connection before
                // returning, which callers of this method have to reopen.
                instanceLicenseStatus = LicenseTool.GetLicenseState(GetLicense(_log, InstanceName));
            }
            catch (Exception e)
            {
                instanceLicenseStatus = InstanceLicenseStatus.Expired;

                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not get Instance status details, InstanceId = {1}; Exception: {2}", Common.GetClassAndMethodName(), instanceID, e.ToString()));
                }
            }
            finally
            {
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "instanceLicenseStatus (real) = ", instanceLicenseStatus.ToString());
                }
                // Example: an Unknown from GetLicenseState, or any value left behind by an
                // exception, ends up here as Expired; only Active passes through unchanged.
                if (instanceLicenseStatus != InstanceLicenseStatus.Active)
                {
                    instanceLicenseStatus = InstanceLicenseStatus.Expired;
                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "instanceLicenseStatus (updated) = ", instanceLicenseStatus.ToString());
                    }
                }
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            return licenseLibRetVal;
        }

        // ***********************************************************
        public static LicenseLibRetVal InstanceExpirationDateReal(ILog _log, string instanceName, out DateTime expirationDate)
        // ***********************************************************
        {
            // Takes the expiration date from the licence key found by GetLicense, which is the
            // instance's own key or the all-instances key. The return code is always Ok, so a
            // failure shows only in the date, which then keeps its default.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }
            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;

            // The default is one day before the current moment, time of day included. Example:
            // called at 10:30 on day D with no licence found, the result is D-1 at 10:30. A
            // licence that is found yields a midnight value because of .Date.
            expirationDate = DateTime.Now.AddDays(-1);

            SPLicense spLicense;

            try
            {
                // When GetLicense returns null, reading spLicense.Info throws a
                // NullReferenceException. The catch below logs it and the default date stays in
                // place.
                spLicense = GetLicense(_log, instanceName);

                expirationDate = spLicense.Info.ExpirationDate.Date;
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not get Instance status details, InstanceName = {1}; Exception: {2}", Common.GetClassAndMethodName(), instanceName, e.ToString()));
                }
            }
            finally
            {
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "instanceExpirationDate (real) = ", expirationDate.ToString());
                }
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            return licenseLibRetVal;


        }


        // ***********************************************************
        public static LicenseLibRetVal CanAddInstance(ILog _log, string instanceName, out bool AddInstancePermitted)
        // ***********************************************************
        {
            // Decides whether a new instance with this name may be created, checking in this
            // order. It seeds a trial licence if none exist and requires a known installation
            // type. It then requires a total instance count below that type's maximum, that no
            // instance already has this name, and an unexpired licence for the name or for all
            // instances. The first failing check clears AddInstancePermitted and returns its code.
            // Failures in the two count queries are only logged and do not stop the later checks.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }

            // Runs before the try, so an exception while seeding reaches the caller directly. It
            // opens and then closes the connection itself, which is why InitLicenseMngr is called
            // again further down.
            InitLicenseIfNon(_log);

            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;
            AddInstancePermitted = false;

            InstallationType installationType = InstallationType.Unknown;

            try
            {
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug("check total instances number available");
                }

                installationType = Utils.MySqlMireZo.GetInstallationType(_log);

                // Unknown is refused before any limit is looked up, because GetMaxInstancesAllowed
                // is keyed on this type.
                if (installationType == InstallationType.Unknown)
                {
                    AddInstancePermitted = false;
                    licenseLibRetVal = LicenseLibRetVal.InstallationTypeUnknown;

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.Debug(string.Format("AddInstancePermitted = false; error: {0}", (licenseLibRetVal.ToString())));
                    }
                    return licenseLibRetVal;
                }

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug("get max available instances according to InstallType");
                }

                int maxInstancesAllowed = LicenseTool.GetMaxInstancesAllowed(installationType);

                // Reopens the connection that InitLicenseIfNon closed in its finally block.
                if (!InitLicenseMngr(_log))
                {
                    AddInstancePermitted = false;
                    licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.Debug(string.Format("AddInstancePermitted = false; error: {0}", (licenseLibRetVal.ToString())));
                    }
                    return licenseLibRetVal;
                }


                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug("get installed instances count");
                }

                // This command is not in a using block, so the finally below disposes it
                // explicitly. Both count queries share it.
                MySqlCommand cmd = m_mySqlConnection.CreateCommand();

                try
                {
                    cmd.CommandText = string.Format(ConstLit.SQL_SELECT_INSTANCE_COUNT_TOTAL);
                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }

                    try
                    {
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                string instanceCount = rdr.GetString(ConstLit.SQL_FIELD_INSTANCECOUNT);
                                // The count column is read as a string and parsed. Example: with a
                                // maximum of 5, a count of 5 is refused with
                                // MaximumAllowedInstancesExceeded and a count of 4 goes on. A
                                // non-numeric value makes int.Parse throw a FormatException, which
                                // the catch logs before the method moves on.
                                if (int.Parse(instanceCount) >= maxInstancesAllowed)
                                {
                                    AddInstancePermitted = false;
                                    licenseLibRetVal = LicenseLibRetVal.MaximumAllowedInstancesExceeded;

                                    if (_log != null)
                                    {
                                        if (_log.IsDebugEnabled)
                                            _log.Debug(string.Format("AddInstancePermitted = false; error: {0}", (licenseLibRetVal.ToString())));
                                    }
                                    return licenseLibRetVal;
                                }

                                else
                                    AddInstancePermitted = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - Could not get Instances count details; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                        }
                    }


                    // The second count query looks for an existing instance with the same name.
                    // The name is escaped, and null becomes an empty string, as in GetLicense.
                    cmd.CommandText = string.Format(ConstLit.SQL_SELECT_INSTANCE_COUNT
                                                    , MySqlHelper.EscapeString(instanceName ?? string.Empty));

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }

                    try
                    {
                        using (MySqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                string instanceCount = rdr.GetString(ConstLit.SQL_FIELD_INSTANCECOUNT);
                                // Any count above zero means the name is taken; for example, 1 is
                                // refused with InstanceAlreadyExists.
                                if (int.Parse(instanceCount) > 0)
                                {
                                    AddInstancePermitted = false;
                                    licenseLibRetVal = LicenseLibRetVal.InstanceAlreadyExists;

                                    if (_log != null)
                                    {
                                        if (_log.IsDebugEnabled)
                                            _log.Debug(string.Format("AddInstancePermitted = false; error: {0}", (licenseLibRetVal.ToString())));
                                    }
                                    return licenseLibRetVal;
                                }

                                else
                                    AddInstancePermitted = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - Could not get Instance status details, InstanceName = {1}; Exception: {2}", Common.GetClassAndMethodName(), instanceName, e.ToString()));
                        }
                    }
                }
                finally
                {
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                }

                try
                {
                    List<SPLicense> spLicenses;
                    string errExplanation;
                    // The status code from GetAllLicenses is not examined. That method always
                    // hands back a list, empty on failure, so a failed read makes the loop find
                    // nothing and ends in LicenseKeyMissing.
                    GetAllLicenses(_log, out spLicenses, out errExplanation);

                    // The count checks may have set the flag to true. It is reset here so that
                    // only a valid licence can permit the addition.
                    AddInstancePermitted = false;

                    foreach (SPLicense spLicense in spLicenses)
                    {
                        if (spLicense.Info.InstanceName == instanceName)
                        {
                            // Dates are compared without time of day, so a licence expiring today
                            // still counts. Example: an expiry of day D passes on day D and fails
                            // on day D+1.
                            if (spLicense.Info.ExpirationDate.Date >= DateTime.Now.Date)
                            {
                                AddInstancePermitted = true;
                                break;
                            }
                        }

                        // An all-instances licence permits the addition as well. The loop stops at
                        // the first unexpired licence of either kind, in the order the rows came
                        // back.
                        if (spLicense.Info.InstanceName == ConstLit.DEF_LICENSE_ALLINSTANCESNAME)
                        {
                            if (spLicense.Info.ExpirationDate.Date >= DateTime.Now.Date)
                            {
                                AddInstancePermitted = true;
                                break;
                            }
                        }

                    }

                    // With no matching unexpired licence the flag stays false and the code becomes
                    // LicenseKeyMissing, which is returned after the finally.
                    if (!AddInstancePermitted)
                    {
                        licenseLibRetVal = LicenseLibRetVal.LicenseKeyMissing;
                        if (_log != null)
                        {
                            if (_log.IsDebugEnabled)
                                _log.Debug(string.Format("AddInstancePermitted = false; error: {0}", (licenseLibRetVal.ToString())));
                        }
                    }
                }
                catch (Exception e)
                {
                    if (_log != null)
                    {
                        if (_log.IsErrorEnabled)
                            _log.Error(string.Format("{0} - Could not get License Keys info; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                    }
                    // An exception while reading or comparing the licences turns into
                    // LicenseInfoGetFailed and an immediate return.
                    licenseLibRetVal = LicenseLibRetVal.LicenseInfoGetFailed;
                    AddInstancePermitted = false;
                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.Debug(string.Format("AddInstancePermitted = false; error: {0}", (licenseLibRetVal.ToString())));
                    }
                    return licenseLibRetVal;
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not get License Keys info; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }
                // The outer catch takes anything not handled above, such as a failure creating the
                // command, and reports the same LicenseInfoGetFailed code.
                licenseLibRetVal = LicenseLibRetVal.LicenseInfoGetFailed;
                AddInstancePermitted = false;
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug(string.Format("AddInstancePermitted = false; error: {0}", (licenseLibRetVal.ToString())));
                }
            }
            finally
            {

                // Closes the connection on every path, including the early returns inside the try.
                CloseLicenseMngr();

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            return licenseLibRetVal;
        }


        // ***********************************************************
        public static LicenseLibRetVal UpdateLicense(ILog _log, SPLicense[] licenses, out string errExplanation)
        // ***********************************************************
        {
            // Writes each supplied licence into the licences table, then marks the matching
            // instance, or all instances, active through UpdateInstanceHealth. Items are processed
            // in order. The loop stops at the first installation-type mismatch or failed health
            // update, and earlier items stay written. Progress and errors are also appended to a
            // log file resolved against the process's current directory, whether or not _log is
            // given.
            File.AppendAllText("MireZoInstall.log", string.Format("\n Enter UpdateLicense "));
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }

            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;

            MySqlCommand cmd = null;
            MySqlParameter param = null;

            errExplanation = string.Empty;

            // The installation type is read once before the loop, and every licence must match it
            // exactly.
            InstallationType installationType = Utils.MySqlMireZo.GetInstallationType(_log);

            // This first init only confirms that the database can be reached; each loop iteration
            // calls it again.
            if (!InitLicenseMngr(_log))
            {
                licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                }
                File.AppendAllText("MireZoInstall.log", string.Format("\n {0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
                return licenseLibRetVal;
            }

            try
            {
                licenseLibRetVal = LicenseLibRetVal.Ok;

                // A null array throws when the loop starts and is reported by the outer catch as
                // LicenseUpdateFailedException. An empty array returns Ok without running any
                // licence SQL.
                foreach (SPLicense item in licenses)
                {
                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.Debug(string.Format("adding/updating license info for: {0}", item.ToString()));
                    }

                    // Reinitialised for each item because UpdateInstanceHealth, at the end of the
                    // previous iteration, closed the shared connection. Without this, the second
                    // item's commands would be created on a closed connection.
                    if (!InitLicenseMngr(_log))
                    {
                        licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;
                        errExplanation += licenseLibRetVal.ToString();
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("\n {0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                        }
                        File.AppendAllText("MireZoInstall.log", string.Format("\n if (InitLicenseMngr(_log) != true) {0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));

                        return licenseLibRetVal;
                    }

                    // Get License Info from Key
                    item.GetFromKey();

                    // check that License InstallationType fits the installed installationType
                    if (item.Info.InstallationType != installationType)
                    {
                        // A mismatch stops the whole batch with InstallationTypeMismatch, and the
                        // item's description is appended to errExplanation. Items after it are not
                        // processed at all.
                        string errorDesc = string.Format("{0} - License info and installation type mismatch; installationType:{1}\n SPLicense: {2}", Common.GetClassAndMethodName(), installationType, item.ToString());
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(errorDesc);
                        }
                        licenseLibRetVal = LicenseLibRetVal.InstallationTypeMismatch;
                        errExplanation += errorDesc;
                        File.AppendAllText("MireZoInstall.log", string.Format("\n if (item.Info.InstallationType != installationType){0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                        }
                        break;
                    }

                    // A new command is created for each item, and its parameters are added fresh
                    // below.
                    cmd = m_mySqlConnection.CreateCommand();

                    if (item.Info.LicenseType == LicenseType.Trial)
                    {
                        File.AppendAllText("MireZoInstall.log", string.Format("\n if (item.Info.LicenseType == LicenseType.Trial)"));
                        // If a trial row already exists, installing another trial is blocked. The
                        // method returns TrialLicenseAlreadyInstalled at once, the finally still
                        // closes the connection, and licences written by earlier items stay in
                        // place.
                        cmd.CommandText = string.Format(ConstLit.SQL_SELECT_COUNT_TRIAL_LICENSE, 0);
                        if (_log != null)
                        {
                            if (_log.IsDebugEnabled)
                                _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                        }
                        try
                        {
                            // A failure of this count is only logged, and the licence is then
                            // inserted as if no trial existed.
                            int NumTrials = Convert.ToInt32(cmd.ExecuteScalar());
                            if (_log != null)
                            {
                                if (_log.IsDebugEnabled)
                                    _log.DebugFormat("{0}{1}", "NumTrials = ", NumTrials.ToString());
                            }
                            if (NumTrials > 0)
                            {
                                licenseLibRetVal = LicenseLibRetVal.TrialLicenseAlreadyInstalled;

                                return licenseLibRetVal;
                            }
                        }
                        catch (Exception e)
                        {
                            if (_log != null)
                            {
                                if (_log.IsErrorEnabled)
                                    _log.Error(string.Format("{0} - Could not get number of trial licenses; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));

                                File.AppendAllText("MireZoInstall.log", string.Format("\n Trial catch {0} - Could not get number of trial licenses; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                            }
                        }
                    }

                    // The insert-or-update statement takes named parameters prefixed with ?, so
                    // licence values are bound rather than formatted into the text.
                    cmd.CommandText = string.Format(ConstLit.SQL_INSERT_UPDATE_LICENSE);

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }

                    File.AppendAllText("MireZoInstall.log", string.Format("\n UpdateLicense command.CommandText {0}", cmd.CommandText));

                    param = cmd.CreateParameter();
                    // The licence id parameter is whatever GetInstanceLicenseExists returns for
                    // this instance name, called without a logger.
                    param.ParameterName = "?LicenseIDParam"; param.Value = Utils.MySqlMireZo.GetInstanceLicenseExists(null, item.Info.InstanceName, true);
                    cmd.Parameters.Add(param);

                    param = cmd.CreateParameter();
                    param.ParameterName = "?InstanceNameParam"; param.Value = item.Info.InstanceName;
                    cmd.Parameters.Add(param);

                    param = cmd.CreateParameter();
                    param.ParameterName = "?LicenseTypeParam"; param.Value = item.Info.LicenseType;
                    cmd.Parameters.Add(param);

                    param = cmd.CreateParameter();
                    param.ParameterName = "?ExpirationDateParam"; param.Value = item.Info.ExpirationDate;
                    cmd.Parameters.Add(param);

                    param = cmd.CreateParameter();
                    param.ParameterName = "?NumberOfDatabasesParam"; param.Value = item.Info.NumberOfDatabases;
                    cmd.Parameters.Add(param);

                    param = cmd.CreateParameter();
                    param.ParameterName = "?KeyParam"; param.Value = item.Key;
                    cmd.Parameters.Add(param);

                    param = cmd.CreateParameter();
                    param.ParameterName = "?FeaturesList"; param.Value = item.Info.FeatureList;
                    cmd.Parameters.Add(param);

                    // CommandTimeout reuses the connection-timeout constant; ADO.NET reads
                    // CommandTimeout in seconds.
                    cmd.CommandTimeout = CommonNumConst.MYSQL_CONNECTIONTIMEOUT;

                    try
                    {
                        // Zero affected rows sets LicenseUpdateFailedExecuteNonQuery, but
                        // execution carries on into UpdateInstanceHealth, whose result then
                        // replaces that code.
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            if (_log != null)
                            {
                                if (_log.IsErrorEnabled)
                                    _log.Error(string.Format("{0} - Could not insert License info into control.licenses; {1}", Common.GetClassAndMethodName(), item.ToString()));
                            }
                            licenseLibRetVal = LicenseLibRetVal.LicenseUpdateFailedExecuteNonQuery;

                            if (_log != null)
                            {
                                if (_log.IsErrorEnabled)
                                    _log.Error(string.Format("{0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                            }
                            File.AppendAllText("MireZoInstall.log", string.Format("if (command.ExecuteNonQuery() == 0) {0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));

                        }

                        string errExp = string.Empty;
                        // UpdateInstanceHealth decodes the key again, marks the instance or all
                        // instances active, and closes the shared connection before it returns.
                        licenseLibRetVal = UpdateInstanceHealth(_log, item, out errExp);

                        // A failed health update ends the batch, with its explanation appended.
                        if (licenseLibRetVal != LicenseLibRetVal.Ok)
                        {
                            errExplanation += errExp;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception from the insert or the health update records
                        // LicenseUpdateFailedExecuteNonQuery, and the loop moves on to the next
                        // item, whose processing can overwrite the code.
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - Could not insert License info into control.licenses; SPLicense: {1}; exception:{2}", Common.GetClassAndMethodName(), item.ToString(), e.ToString()));
                        }
                        errExplanation += e.ToString();
                        File.AppendAllText("MireZoInstall.log", string.Format("{0} - Could not insert License info into control.licenses; SPLicense: {1}; exception:{2}", Common.GetClassAndMethodName(), item.ToString(), e.ToString()));

                        licenseLibRetVal = LicenseLibRetVal.LicenseUpdateFailedExecuteNonQuery;

                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Errors outside the per-item try land here. Examples are GetFromKey throwing or a
                // null array.
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not get License Keys info; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }

                File.AppendAllText("MireZoInstall.log", string.Format("{0} - Could not get License Keys info; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                errExplanation += e.ToString();

                licenseLibRetVal = LicenseLibRetVal.LicenseUpdateFailedException;

                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - UpdateLicense failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                }
            }
            finally
            {

                CloseLicenseMngr();

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            return licenseLibRetVal;
        }



        // ***********************************************************
        public static LicenseLibRetVal UpdateLicense(ILog _log, List<SPLicense> licenses, out string errorExplanation)
        // ***********************************************************
        {
            // List convenience overload. The list is copied to an array for the array overload, so
            // a null list throws here before any database work.
            return UpdateLicense(_log, licenses.ToArray(), out errorExplanation);
        }

        // ***********************************************************
        public static LicenseLibRetVal UpdateLicense(ILog _log, SPLicense license, out string errorExplanation)
        // ***********************************************************
        {
            // Single-licence overload, used by InitLicenseIfNon. It wraps the licence in a
            // one-element array.
            return UpdateLicense(_log, new SPLicense[] { license }, out errorExplanation);
        }

        // ***********************************************************
        public static LicenseLibRetVal UpdateInstanceHealth(ILog _log, List<SPLicense> licenses, out string errExplanation)
        // ***********************************************************
        {
            // Applies the single-licence overload to each item in order and stops at the first
            // non-Ok code. Each call resets errExplanation, so it only holds the text from the
            // last licence processed. An empty list returns Ok with an empty explanation.
            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;
            errExplanation = string.Empty;
            foreach (SPLicense item in licenses)
            {
                licenseLibRetVal = UpdateInstanceHealth(_log, item, out errExplanation);
                if (licenseLibRetVal != LicenseLibRetVal.Ok)
                {
                    break;
                }
            }
            return licenseLibRetVal;
        }

        // ***********************************************************
        public static LicenseLibRetVal UpdateInstanceHealth(ILog _log, SPLicense license, out string errExplanation)
        // ***********************************************************
        {
            // Marks instances active for a licence. The all-instances licence updates every
            // instance, and any other licence updates only the instance named in it. The licence's
            // expiration date is not checked here; the name-based overloads do that through
            // InstanceStatusReal.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }

            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;

            MySqlCommand cmd = null;
            errExplanation = string.Empty;

            if (!InitLicenseMngr(_log))
            {
                licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                }
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
                return licenseLibRetVal;
            }

            try
            {
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug(string.Format("Update Instance Health for: {0}", license.ToString()));
                }

                // Info has to be decoded from the key before the instance name can be read.
                license.GetFromKey();

                if (license.Info.InstanceName == ConstLit.DEF_LICENSE_ALLINSTANCESNAME)
                {
                    cmd = m_mySqlConnection.CreateCommand();

                    cmd.CommandText = string.Format(ConstLit.SQL_UPDATEALLINSTANCESHEALTH
                                                        , ConstNum.INSTANCEHEALTH_ACTIVE
                                                        );
                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }

                    // For the all-instances update, zero affected rows is only logged at debug
                    // level and the method still returns Ok.
                    if ((cmd.ExecuteNonQuery() == 0) && (_log != null))
                    {
                        if (_log.IsDebugEnabled)
                            _log.Debug(string.Format("Could not update instances with License info: {0}, no instances found", license.ToString()));
                    }
                }
                else
                {
                    int instanceID = Utils.MySqlMireZo.GetInstanceIdFromDB(_log, appConfiguration, license.Info.InstanceName, false);
                    // A missing instance sets an explanation but leaves the return code Ok; only
                    // errExplanation shows it.
                    if (instanceID == CommonNumConst.INSTANCELICENSE_DOESNT_EXIST)
                    {
                        errExplanation = "No instance found";
                    }
                    else
                    {
                        cmd = m_mySqlConnection.CreateCommand();

                        cmd.CommandText = string.Format(ConstLit.SQL_UPDATEINSTANCESHEALTH
                                                        , ConstNum.INSTANCEHEALTH_ACTIVE
                                                        , instanceID
                                                        );
                        if (_log != null)
                        {
                            if (_log.IsDebugEnabled)
                                _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                        }

                        // Here zero affected rows counts as failure and gives
                        // InstancehealthUpdateFailed, unlike in the all-instances branch.
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            errExplanation = string.Format("{0} - Could not update instances with License info: {1}, no instances found", Common.GetClassAndMethodName(), license.ToString());
                            if (_log != null)
                            {
                                if (_log.IsErrorEnabled)
                                    _log.Error(errExplanation);
                            }
                            licenseLibRetVal = LicenseLibRetVal.InstancehealthUpdateFailed;

                            if (_log != null)
                            {
                                if (_log.IsErrorEnabled)
                                    _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not update License Health; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }
                errExplanation += e.ToString();
                licenseLibRetVal = LicenseLibRetVal.InstanceHealthUpdateFailedException;

                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                }
            }
            finally
            {
                CloseLicenseMngr();

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            return licenseLibRetVal;

        }

        // ***********************************************************
        public static LicenseLibRetVal UpdateInstanceHealth(ILog _log, string instanceName, out string errExplanation)
        // ***********************************************************
        {
            // Recomputes one instance's health from its licence key and stores it.
            // InstanceStatusReal decides whether the licence is Active, and the health column is
            // set to the active or the expired value to match. Example: if InstanceStatusReal
            // fails its name lookup, the status stays Unknown, which is not Active, so the expired
            // value is written.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }

            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;

            MySqlCommand cmd = null;
            errExplanation = string.Empty;

            if (!InitLicenseMngr(_log))
            {
                licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                }
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
                }
                return licenseLibRetVal;
            }

            try
            {
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug(string.Format("Update Instance Health for: {0}", instanceName));
                }


                // The id lookup receives the stored configuration rather than the shared
                // connection.
                int instanceID = Utils.MySqlMireZo.GetInstanceIdFromDB(_log, appConfiguration, instanceName, false);
                if (instanceID == CommonNumConst.INSTANCELICENSE_DOESNT_EXIST)
                {
                    errExplanation = "No instance found";
                }
                else
                {
                    InstanceLicenseStatus licenseStatus = InstanceLicenseStatus.Unknown;
                    // Its return code is not checked; only the status is used. On its way out,
                    // through GetLicense, it closes the shared connection.
                    InstanceStatusReal(_log, instanceID, out licenseStatus);

                    // Needed because InstanceStatusReal left the connection closed. Without
                    // reopening, creating and running the update would fail.
                    if (!InitLicenseMngr(_log))
                    {
                        licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;
                        errExplanation += licenseLibRetVal.ToString();
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                        }
                        return licenseLibRetVal;
                    }

                    cmd = m_mySqlConnection.CreateCommand();
                    if (licenseStatus == InstanceLicenseStatus.Active)
                    {
                        cmd.CommandText = string.Format(ConstLit.SQL_UPDATEINSTANCESHEALTH
                                                        , ConstNum.INSTANCEHEALTH_ACTIVE
                                                        , instanceID);
                    }
                    else
                    {
                        cmd.CommandText = string.Format(ConstLit.SQL_UPDATEINSTANCESHEALTH
                                                        , ConstNum.INSTANCEHEALTH_EXPIRED
                                                        , instanceID);
                    }

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }

                    // Zero affected rows means no instance row was updated, which is reported as
                    // InstancehealthUpdateFailed.
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        errExplanation = string.Format("{0} - Could not update instances {1} with License info, no instances found", Common.GetClassAndMethodName(), instanceName);
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(errExplanation);
                        }
                        licenseLibRetVal = LicenseLibRetVal.InstancehealthUpdateFailed;

                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0}; Could not update License Health; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }
                errExplanation += e.ToString();
                licenseLibRetVal = LicenseLibRetVal.InstanceHealthUpdateFailedException;

                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                }
            }
            finally
            {
                CloseLicenseMngr();

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }

            return licenseLibRetVal;

        }

        // ***********************************************************
        public static LicenseLibRetVal UpdateInstanceHealth(ILog _log, string instanceName, out InstanceLicenseStatus instanceLicenseStatus, out string errExplanation)
        // ***********************************************************
        {
            // Same flow as the two-argument name overload. The difference is that
            // InstanceStatusReal writes straight into the caller's out status, so the caller
            // learns which health value was stored. When the instance is not found, the status
            // stays Unknown, nothing is written and the code is Ok.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }

            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;
            instanceLicenseStatus = InstanceLicenseStatus.Unknown;

            MySqlCommand cmd = null;
            errExplanation = string.Empty;

            if (!InitLicenseMngr(_log))
            {
                licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                }
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
                return licenseLibRetVal;
            }

            try
            {
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug(string.Format("Update Instance Health for: {0}", instanceName));
                }


                int instanceID = Utils.MySqlMireZo.GetInstanceIdFromDB(_log, appConfiguration, instanceName, false);
                if (instanceID == CommonNumConst.INSTANCELICENSE_DOESNT_EXIST)
                {
                    errExplanation = "No instance found";
                }
                else
                {
                    // The return code is ignored here as well. The connection this call leaves
                    // closed is reopened just below.
                    InstanceStatusReal(_log, instanceID, out instanceLicenseStatus);

                    if (!InitLicenseMngr(_log))
                    {
                        licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;
                        errExplanation += licenseLibRetVal.ToString();
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                        }
                        return licenseLibRetVal;
                    }

                    cmd = m_mySqlConnection.CreateCommand();
                    // Any status other than Active, including Unknown, writes the expired health
                    // value.
                    if (instanceLicenseStatus == InstanceLicenseStatus.Active)
                    {
                        cmd.CommandText = string.Format(ConstLit.SQL_UPDATEINSTANCESHEALTH
                                                        , ConstNum.INSTANCEHEALTH_ACTIVE
                                                        , instanceID);
                    }
                    else
                    {
                        cmd.CommandText = string.Format(ConstLit.SQL_UPDATEINSTANCESHEALTH
                                                        , ConstNum.INSTANCEHEALTH_EXPIRED
                                                        , instanceID);
                    }

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                    }

                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        errExplanation = string.Format("{0} - Could not update instances {1} with License info, no instances found", Common.GetClassAndMethodName(), instanceName);
                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(errExplanation);
                        }
                        licenseLibRetVal = LicenseLibRetVal.InstancehealthUpdateFailed;

                        if (_log != null)
                        {
                            if (_log.IsErrorEnabled)
                                _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not update License Health; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }
                errExplanation += e.ToString();
                licenseLibRetVal = LicenseLibRetVal.InstanceHealthUpdateFailedException;

                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - UpdateInstanceHealth failed; error: {1}", Common.GetClassAndMethodName(), licenseLibRetVal.ToString()));
                }
            }
            finally
            {
                CloseLicenseMngr();

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }

            return licenseLibRetVal;
        }


        // ***********************************************************
        public static LicenseLibRetVal GetAllLicenses(ILog _log, out List<SPLicense> licenses, out string errExplanation)
        // ***********************************************************
        {
            // Loads every stored licence key with one query into a DataSet and wraps the first
            // column of each row in an SPLicense. The out list is created before anything else, so
            // callers always get a non-null list, which is empty after an init or query failure.
            if (_log != null)
            {
                if (_log.IsDebugEnabled)
                    _log.DebugFormat("{0}{1}", ">> ", Common.GetClassAndMethodName());
            }
            LicenseLibRetVal licenseLibRetVal = LicenseLibRetVal.Ok;


            licenses = new List<SPLicense>();
            errExplanation = string.Empty;

            MySqlCommand cmd = null;

            if (!InitLicenseMngr(_log))
            {
                licenseLibRetVal = LicenseLibRetVal.InitLicenseMngrFailed;

                // On init failure the explanation is set and the method returns before the try, so
                // CloseLicenseMngr does not run.
                errExplanation = string.Format("GetAllLicenses failed; error: {0}", licenseLibRetVal.ToString());
                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug(errExplanation);
                }

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
                return licenseLibRetVal;
            }
            try
            {
                DataSet dataSet = new DataSet();

                cmd = m_mySqlConnection.CreateCommand();
                cmd.CommandText = ConstLit.SQL_SELECT_INSTANCE_KEYS;
                cmd.CommandTimeout = CommonNumConst.MYSQL_CONNECTIONTIMEOUT;

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "command.CommandText: ", cmd.CommandText);
                }

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);

                try
                {
                    // Fill runs on the connection that is already open. The adapter leaves it
                    // open, and CloseLicenseMngr in the finally closes it.
                    da.Fill(dataSet);
                }
                catch (Exception e)
                {
                    // A query failure returns LicenseInfoGetFailed with an empty list, and the
                    // finally still runs.
                    errExplanation = string.Format("{0} - Could not get License Keys info; Exception: {1}", Common.GetClassAndMethodName(), e.ToString());
                    if (_log != null)
                    {
                        if (_log.IsErrorEnabled)
                            _log.Error(errExplanation);
                    }
                    licenseLibRetVal = LicenseLibRetVal.LicenseInfoGetFailed;

                    if (_log != null)
                    {
                        if (_log.IsDebugEnabled)
                            _log.Debug(string.Format("GetAllLicenses failed; error: {0}", licenseLibRetVal.ToString()));
                    }
                    return licenseLibRetVal;
                }

                try
                {
                    // A result with no table, no columns or no rows leaves the list empty and the
                    // code Ok.
                    if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Columns.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow row in dataSet.Tables[0].Rows)
                        {
                            // Only column 0 is used, converted with ToString, so it has to hold
                            // the key text. If constructing one licence throws, the loop stops
                            // there, and the licences already added stay in the list alongside
                            // GetLicenseFailedException.
                            SPLicense license = new SPLicense(row[0].ToString());
                            licenses.Add(license);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (_log != null)
                    {
                        if (_log.IsErrorEnabled)
                            _log.Error(string.Format("{0} - Could not get License Info; Exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                    }
                    errExplanation += e.ToString();
                    licenseLibRetVal = LicenseLibRetVal.GetLicenseFailedException;
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error(string.Format("{0} - Could not get License Info; General exception: {1}", Common.GetClassAndMethodName(), e.ToString()));
                }
                errExplanation += e.ToString();
                licenseLibRetVal = LicenseLibRetVal.GetLicenseFailedException;
            }
            finally
            {
                CloseLicenseMngr();

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }
            return licenseLibRetVal;

        }


        #endregion

        #region Private Functions - Internal use only
        #endregion
                                                         


        #region STATIC

        static LicenseMngr()
        {
        }

        #endregion

        #region TESTERS

        /// <summary>
        /// Seeds a trial licence when the licences table is empty, so a new installation has a
        /// licence to check against. The trial covers all instances, is typed Enterprise with 100
        /// databases, and expires TrialPeriod days from now. It is stored through UpdateLicense
        /// with no logger. There is no catch, so exceptions go to the caller, while the finally
        /// still closes the connection.
        /// </summary>
        private static void InitLicenseIfNon(ILog _log)
        {
            try
            {
                // If the database cannot be reached the method quietly does nothing, though the
                // finally still runs.
                if (!InitLicenseMngr(_log))
                {
                    return;
                }

                int numLicenses = 1;

                using (MySqlCommand cmd = m_mySqlConnection.CreateCommand())
                {
                    cmd.CommandText = "SELECT count(*) FROM control.licenses;";
                    cmd.ExecuteScalar();

                    // Convert.ToInt32 turns the boxed count into an int. Zero means no licence row
                    // exists yet and triggers seeding.
                    numLicenses = Convert.ToInt32(cmd.ExecuteScalar());
                }

                if (numLicenses == 0)
                {
                    int trialPeriod = 0;
                    using (MySqlCommand cmd2 = m_mySqlConnection.CreateCommand())
                    {
                        cmd2.CommandText = "select ParamValue from GlobalParams where ParamName = 'TrialPeriod';";
                        cmd2.ExecuteScalar();

                        // With no TrialPeriod row, ExecuteScalar returns null and Convert.ToInt32
                        // gives 0, so the trial expires at the moment it is created. A value of 30
                        // gives an expiry 30 days from now.
                        trialPeriod = Convert.ToInt32(cmd2.ExecuteScalar());
                    }

                    SPLicense spLicense = new SPLicense();
                    spLicense.Info.Company = "Company";
                    spLicense.Info.ExpirationDate = DateTime.Now;
                    spLicense.Info.ExpirationDate = spLicense.Info.ExpirationDate.AddDays(trialPeriod);
                    spLicense.Info.GUID = Guid.NewGuid().ToString();
                    spLicense.Info.InstallationType = InstallationType.Enterprise;
                    spLicense.Info.InstanceName = ConstLit.DEF_LICENSE_ALLINSTANCESNAME;
                    spLicense.Info.Issuer = "MireZo Main Office";
                    spLicense.Info.IssuingDate = DateTime.Now;
                    spLicense.Info.LicenseType = LicenseType.Trial;
                    spLicense.Info.NumberOfDatabases = 100;
                    spLicense.Info.FeatureList = "'Manual'";
                    // InfoToKey builds the Key from the Info fields set above. UpdateLicense
                    // decodes it again with GetFromKey before storing it.
                    spLicense.InfoToKey();

                    string errExplanation = string.Empty;
                    // UpdateLicense compares the licence's decoded installation type with the
                    // installation's own type and skips the licence on a mismatch. Its return code
                    // and explanation are not examined here.
                    UpdateLicense(null, spLicense, out errExplanation);
                }
            }
            finally
            {
                // Closes the connection on every path, whether or not seeding ran; calling it on a
                // connection UpdateLicense already closed does nothing.
                CloseLicenseMngr();

                if (_log != null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("{0}{1}", "<< ", Common.GetClassAndMethodName());
                }
            }

        }

        #endregion


    }

}
