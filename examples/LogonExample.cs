using System;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

namespace Examples
{
    static class LogonExample
    {
        // logon postTime spId loginName host mirezoHost instanceId ignoreLogins ignoreHosts
        public static void Run(string[] args)
        {
            short spId = short.Parse(args[2]);
            // SQL Server's part: the logon's session is open before its logon trigger runs.
            Guid connectionId = Guid.NewGuid();
            SqlServerHost.OpenSession(spId, connectionId, "MireZo logon example");
            Console.WriteLine("session {0} open, connection_id {1}", spId, connectionId);
            StoredProcedures.MireZoLogonTriggerSP(SqlDateTime.Parse(args[1]), spId, args[3], args[4], args[5], int.Parse(args[6]), args[7], args[8]);
            SqlServerHost.CloseSession(spId);
            Console.WriteLine("MireZoLogonTriggerSP returned");
        }
    }
}
