// Stand-in for the maker's framework: Torrozo.Core.RT.DBCore.DatabaseManager, the PostgreSQL database of the RT (created on start, its SQL run through Npgsql).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Npgsql;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DBCore
{
    /// <summary>
    /// Initialize connects with the connection string (from App.config), creates the database
    /// when it does not exist and runs the model file (CREATE TABLE IF NOT EXISTS …) in it.
    /// Writes (Execute) are queued and run in order on the manager's own thread, so a module's
    /// state machine never waits for the database; queries (Query) run at once. A value in the
    /// SQL is written @p0, @p1… and passed in order.
    /// </summary>
    public class DatabaseManager
    {
        private readonly object _lock = new object();
        private readonly Queue<KeyValuePair<string, object[]>> _writes = new Queue<KeyValuePair<string, object[]>>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private Thread _writer;
        private volatile bool _stop;

        /// <summary>The connection string of the RT's own database (empty before Initialize).</summary>
        public string ConnectionString { get; private set; } = "";

        public string DatabaseName { get; private set; }

        public bool IsConnected { get; private set; }

        public void Initialize(string connectionString, string databaseName, string modelSqlFile)
        {
            DatabaseName = databaseName;
            var builder = new NpgsqlConnectionStringBuilder(connectionString);

            // Create the database from the server's maintenance database.
            builder.Database = "postgres";
            using (var conn = new NpgsqlConnection(builder.ConnectionString))
            {
                conn.Open();
                using (var check = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @p0", conn))
                {
                    check.Parameters.AddWithValue("p0", databaseName);
                    if (check.ExecuteScalar() == null)
                    {
                        using (var create = new NpgsqlCommand($"CREATE DATABASE \"{databaseName.Replace("\"", "\"\"")}\"", conn))
                            create.ExecuteNonQuery();
                        Log("INFO", $"Database {databaseName} created");
                    }
                }
            }

            builder.Database = databaseName;
            ConnectionString = builder.ConnectionString;
            if (!string.IsNullOrEmpty(modelSqlFile) && File.Exists(modelSqlFile))
            {
                using (var conn = new NpgsqlConnection(ConnectionString))
                {
                    conn.Open();
                    using (var model = new NpgsqlCommand(File.ReadAllText(modelSqlFile), conn))
                        model.ExecuteNonQuery();
                }
                Log("INFO", $"Database model {Path.GetFileName(modelSqlFile)} applied to {databaseName}");
            }
            else
            {
                Log("WARN", $"Database model file {modelSqlFile} not found; tables not created");
            }

            IsConnected = true;
            lock (_lock)
            {
                _stop = false;
                if (_writer == null)
                {
                    _writer = new Thread(WriteLoop) { Name = "DB writer", IsBackground = true };
                    _writer.Start();
                }
            }
        }

        /// <summary>Queues a write; skipped (logged) when the database was not initialized.</summary>
        public void Execute(string sql, params object[] values)
        {
            if (!IsConnected)
            {
                Log("WARN", $"Database not initialized, not written: {sql}");
                return;
            }
            lock (_lock)
                _writes.Enqueue(new KeyValuePair<string, object[]>(sql, values ?? new object[0]));
            _signal.Set();
        }

        /// <summary>Runs a query now; null (logged) on failure or without a database.</summary>
        public DataTable Query(string sql, params object[] values)
        {
            if (!IsConnected)
            {
                Log("WARN", $"Database not initialized, not queried: {sql}");
                return null;
            }
            try
            {
                using (var conn = new NpgsqlConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = Command(sql, values, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        var table = new DataTable();
                        table.Load(reader);
                        return table;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.WriteExeption($"Query failed: {sql} ", ex);
                return null;
            }
        }

        /// <summary>Runs the writes still queued, then stops the writer.</summary>
        public void Terminate()
        {
            Thread writer;
            lock (_lock)
            {
                writer = _writer;
                _writer = null;
                _stop = true;
            }
            _signal.Set();
            writer?.Join(10000);
            IsConnected = false;
            NpgsqlConnection.ClearAllPools();
        }

        private void WriteLoop()
        {
            while (true)
            {
                KeyValuePair<string, object[]> item;
                lock (_lock)
                {
                    if (_writes.Count == 0)
                    {
                        if (_stop)
                            return;
                        item = default(KeyValuePair<string, object[]>);
                    }
                    else
                    {
                        item = _writes.Dequeue();
                    }
                }
                if (item.Key == null)
                {
                    _signal.WaitOne(1000);
                    continue;
                }
                try
                {
                    using (var conn = new NpgsqlConnection(ConnectionString))
                    {
                        conn.Open();
                        using (var cmd = Command(item.Key, item.Value, conn))
                            cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    LOG.WriteExeption($"Write failed: {item.Key} ", ex);
                }
            }
        }

        private static NpgsqlCommand Command(string sql, object[] values, NpgsqlConnection conn)
        {
            var cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        private static void Log(string level, string message)
            => Singleton<LogManager>.Instance.Write(level, "System", "DB", message);
    }
}
