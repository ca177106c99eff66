/*
 * A SQL Server CLR procedure takes login details and acts only when the login's host differs from
 * mirezoHost. It skips logins and hosts named in the comma-separated ignore lists. For any other
 * login, it reads the session's connection id and program name through the context connection. It
 * then sends all of these as query values in a GET request to port 7999 on mirezoHost. Every
 * exception is swallowed, so the caller never sees an error from this procedure.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Net;


public class StoredProcedures
{
    [Microsoft.SqlServer.Server.SqlProcedure(Name = "MireZoLogonTriggerSP")]
    public static void MireZoLogonTriggerSP(SqlDateTime postTime, SqlInt16 spId, SqlString loginName, SqlString host, SqlString mirezoHost, SqlInt32 instanceId, SqlString ignoreLogins, SqlString ignoreHosts)
    {
        try
        {
            // SqlBoolean comparison: if either value is null the result is null, IsTrue is false,
            // and the login is still processed.
            if (!(host == mirezoHost).IsTrue)
            {
                var evrorenMonitoringLogins = ignoreLogins.ToString();
                // Entries are split on commas with empty ones dropped, then trimmed and matched
                // exactly; with "sa, monitor", a login of monitor returns early.
                foreach (var evrorenMonitoringLogin in evrorenMonitoringLogins.Split(new string[] {","}, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (loginName.ToString() == evrorenMonitoringLogin.Trim())
                    {
                        return;
                    }
                }

                var evrorenHosts = ignoreHosts.ToString();
                foreach (var evrorenHost in evrorenHosts.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (host.ToString() == evrorenHost.Trim())
                    {
                        return;
                    }
                }

                var connection_id = Guid.Empty.ToString();
                var appName = String.Empty;

                using (SqlConnection conn = new SqlConnection("context connection=true"))
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // The same session id filters both views; only the first row read is used.
                    cmd.CommandText = @"SELECT con.connection_id, ses.program_name from sys.dm_exec_connections con, sys.dm_exec_sessions ses where con.session_id = @spId and ses.session_id = @spId";
                    cmd.Parameters.Add("@spId", SqlDbType.SmallInt).Value = spId;
        
                    conn.Open();
        
                    SqlDataReader reader = null;
                    try {
                        reader = cmd.ExecuteReader();
            
                        if (reader.Read()) {
                            connection_id = reader.GetGuid(0).ToString();
                            // A NULL program name makes GetString throw; the empty catch then
                            // keeps the connection id already read and leaves appName empty.
                            appName = reader.GetString(1);
                        }
                    }
                    catch {}
                    finally
                    {
                        // The reader is closed before the HTTP call, even when the query failed.
                        if (reader != null)
                            reader.Close();
                    }
                    
                    try
                    {
                        // Login, host and application name are escaped; postTime is inserted in
                        // SqlDateTime's string form without escaping.
                        string uri = string.Format("http://{0}:7999/nonmirezologin.xml?key=1234&posttime={1}&spId={2}&instanceId={3}&loginName={4}&host={5}&connection_id={6}&appName={7}", mirezoHost.ToString(), postTime.ToString(), spId.ToString(), instanceId.ToString(), Uri.EscapeDataString(loginName.ToString()), Uri.EscapeDataString(host.ToString()), connection_id, Uri.EscapeDataString(appName));
                        HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(uri);
                        // Bounds the wait for a response to 5000 ms.
                        wr.Timeout = 5000;
                        WebResponse response = wr.GetResponse();
                        // Only a successful response matters; the body is never read and closing
                        // it releases the connection.
                        response.Close();
                    }
                    catch { }
                }
            }
        }
        catch
        {
        }
    }
};
