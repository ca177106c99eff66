/*
 * Tests that the logon trigger procedure reports each logon as an HTTP request with query
 * parameters. The constructor starts a listener on a local port, and a background task records the
 * query string of every request in a shared list. Each test calls the stored procedure directly
 * and then checks what was recorded. SqlServerHost.OpenSession provides the session details that
 * the trigger sends along.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlTypes;
using System.Net;
using System.Threading.Tasks;
using Microsoft.SqlServer.Server;
using Xunit;

public class LogonTriggerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test opens its own listener, and
    /// Dispose closes it.
    /// </summary>
    readonly HttpListener proxy = new HttpListener();
    readonly List<NameValueCollection> notifications = new List<NameValueCollection>();

    public LogonTriggerTests()
    {
        proxy.Prefixes.Add("http://localhost:7999/");
        proxy.Start();
        Task.Run(() =>
        {
            while (proxy.IsListening)
            {
                var context = proxy.GetContext();
                // The lock is needed because the background task adds to the list while the test
                // thread reads it.
                lock (notifications) notifications.Add(context.Request.QueryString);
                // Closing the response completes the request, so the caller is not left waiting
                // for a reply.
                context.Response.Close();
            }
        });
    }

    public void Dispose() { proxy.Close(); }

    static void Logon(short spId, string login, string host, string mirezoHost = "localhost")
    {
        // The fixed arguments are the instance id 7, a comma-separated list of ignored logins with
        // spaces and empty entries, and an ignored host.
        StoredProcedures.MireZoLogonTriggerSP(new SqlDateTime(2026, 12, 14, 10, 0, 0), spId, login, host, mirezoHost, 7, "a, b,,", "backup01");
    }

    [Fact]
    public void LogonIsReportedWithItsSession()
    {
        Guid connectionId = Guid.NewGuid();
        // The app name contains a space and an ampersand, so its value only comes back intact if
        // it is encoded into the query string.
        SqlServerHost.OpenSession(57, connectionId, "Sales & Reports");
        Logon(57, "alice", "ws01");
        SqlServerHost.CloseSession(57);
        // A session that the host does not hold is still reported, with the defaults.
        Logon(58, "bob", "ws02");

        Assert.Equal(2, notifications.Count);
        var first = notifications[0];
        Assert.Equal(new[] { "alice", "ws01", "57", "7", connectionId.ToString(), "Sales & Reports" },
            new[] { first["loginName"], first["host"], first["spId"], first["instanceId"], first["connection_id"], first["appName"] });
        // A session the host does not hold is reported with an empty GUID and an empty app name.
        Assert.Equal(Guid.Empty.ToString(), notifications[1]["connection_id"]);
        Assert.Equal("", notifications[1]["appName"]);
    }

    [Fact]
    public void IgnoredLoginsHostsAndTheProxyHostSendNothing()
    {
        // "b" is on the ignore list even though it appears there with a leading space.
        Logon(60, "b", "ws01");
        Logon(61, "alice", "backup01");
        // A logon coming from the reporting host itself is not sent either.
        Logon(62, "alice", "localhost");
        Assert.Empty(notifications);
    }
}
