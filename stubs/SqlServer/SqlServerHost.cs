// Stand-in for SQL Server's CLR host, which is not on these machines: the procedure attribute and
// the context connection, with only the members that the logon trigger procedure uses. The context
// connection answers the procedure's session query from the sessions that the host holds open.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;

namespace Microsoft.SqlServer.Server
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SqlProcedureAttribute : Attribute
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The host's part: the sessions it holds open, as sys.dm_exec_connections and
    /// sys.dm_exec_sessions show them (session id to connection id and program name).
    /// </summary>
    public static class SqlServerHost
    {
        internal static readonly ConcurrentDictionary<short, Tuple<Guid, string>> Sessions = new ConcurrentDictionary<short, Tuple<Guid, string>>();

        public static void OpenSession(short spId, Guid connectionId, string programName)
        {
            Sessions[spId] = Tuple.Create(connectionId, programName);
        }

        public static void CloseSession(short spId)
        {
            Sessions.TryRemove(spId, out _);
        }
    }
}

namespace System.Data.SqlClient
{
    using Microsoft.SqlServer.Server;

    public class SqlConnection : IDisposable
    {
        internal bool IsOpen;

        public SqlConnection(string connectionString)
        {
            if (connectionString.Replace(" ", "").ToLowerInvariant() != "contextconnection=true")
                throw new NotSupportedException("Only the context connection is held by this host.");
        }

        public void Open() { IsOpen = true; }
        public void Close() { IsOpen = false; }
        public void Dispose() { Close(); }
    }

    public class SqlParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class SqlParameterCollection : List<SqlParameter>
    {
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            var parameter = new SqlParameter { ParameterName = parameterName };
            Add(parameter);
            return parameter;
        }
    }

    public class SqlCommand
    {
        public SqlConnection Connection { get; set; }
        public string CommandText { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        /// <summary>
        /// Answers the session query: the connection id and program name of the session named by
        /// @spId, or no row when the host holds no such session.
        /// </summary>
        public SqlDataReader ExecuteReader()
        {
            if (Connection == null || !Connection.IsOpen)
                throw new InvalidOperationException("ExecuteReader requires an open connection.");
            if (!CommandText.Contains("sys.dm_exec_sessions"))
                throw new NotSupportedException("Only the session query is answered by this host.");
            short spId = short.Parse(Parameters.Find(p => p.ParameterName == "@spId").Value.ToString());
            var rows = new List<object[]>();
            if (SqlServerHost.Sessions.TryGetValue(spId, out var session))
                rows.Add(new object[] { session.Item1, session.Item2 });
            return new SqlDataReader(rows);
        }
    }

    public class SqlDataReader
    {
        private readonly List<object[]> rows;
        private int current = -1;

        internal SqlDataReader(List<object[]> rows) { this.rows = rows; }

        public bool Read() { return ++current < rows.Count; }
        public Guid GetGuid(int i) { return (Guid)rows[current][i]; }
        public string GetString(int i) { return (string)rows[current][i]; }
        public void Close() { current = rows.Count; }
    }
}
