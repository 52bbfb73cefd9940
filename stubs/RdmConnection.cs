// Stand-in for the ADO.NET client of the embedded SQL database (namespace Raima.Rdm), which no
// registry serves: not the real provider. It holds only the members that src/Program.cs calls and
// runs their SQL in SQLite through Microsoft.Data.Sqlite. Each database is the file <name>.db in
// the current folder, created in SQLite's WAL journal so that several connections share it.
using System;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Raima.Rdm
{
    public static class RdmType
    {
        public const SqliteType INTEGER = SqliteType.Integer;
    }

    public class RdmConnection
    {
        readonly DbConnectionStringBuilder settings;
        SqliteConnection database;
        SqliteTransaction transaction;

        // Keys: database (what Open opens) and autocommit; the others are accepted and unused.
        public RdmConnection(string connectionString)
        {
            settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
        }

        string Setting(string key) => settings.TryGetValue(key, out var value) ? (string) value : null;

        public void Open()
        {
            if (Setting("database") != null)
                ChangeDatabase(Setting("database"));
        }

        public void ChangeDatabase(string name) => Attach(name, SqliteOpenMode.ReadWrite);

        void Attach(string name, SqliteOpenMode mode)
        {
            Close();
            // No pooling: a closed or dropped database must not stay open in a pool.
            var file = new SqliteConnectionStringBuilder { DataSource = name + ".db", Mode = mode, Pooling = false };
            database = new SqliteConnection(file.ToString());
            database.Open();
        }

        public void Close()
        {
            database?.Close();
            database = null;
        }

        public RdmCommand CreateCommand() => new RdmCommand(this);

        public SqliteTransaction BeginTransaction() => transaction = database.BeginTransaction();

        internal SqliteConnection Database => database;

        // The transaction still open, if any. With autocommit off, a statement that changes data
        // begins one, which a COMMIT statement ends.
        internal SqliteTransaction Transaction(bool changesData)
        {
            if (transaction?.Connection == null)
                transaction = changesData && Setting("autocommit") == "off" ? database.BeginTransaction() : null;
            return transaction;
        }

        // The statements that work on databases rather than on their tables.
        internal void Execute(string statement, string name)
        {
            switch (statement.ToUpperInvariant()) {
                case "COMMIT":
                    Transaction(false)?.Commit();
                    break;
                case "CLOSE":
                    Close();
                    break;
                case "CREATE DATABASE":
                    if (File.Exists(name + ".db"))
                        throw new InvalidOperationException($"Database {name} already exists");
                    Attach(name, SqliteOpenMode.ReadWriteCreate);
                    // The WAL journal is kept in the file, so every later connection opens it shared.
                    using (var wal = new SqliteCommand("PRAGMA journal_mode=WAL", database))
                        wal.ExecuteNonQuery();
                    break;
                case "DROP DATABASE":
                    if (!File.Exists(name + ".db"))
                        throw new InvalidOperationException($"Database {name} does not exist");
                    foreach (var suffix in new[] { ".db", ".db-wal", ".db-shm" })
                        File.Delete(name + suffix);
                    break;
            }
        }
    }

    public class RdmCommand
    {
        static readonly Regex databaseStatement =
            new Regex(@"^\s*(COMMIT|CLOSE|CREATE DATABASE|DROP DATABASE)\s*(\S*)\s*$", RegexOptions.IgnoreCase);
        readonly RdmConnection connection;
        readonly SqliteCommand command = new SqliteCommand();

        internal RdmCommand(RdmConnection connection)
        {
            this.connection = connection;
        }

        // Values may follow VALUES without parentheses; SQLite gets them in parentheses.
        public string CommandText {
            get => command.CommandText;
            set => command.CommandText = Regex.Replace(value, @"\bVALUES\s+(?![\s(])(.*)$", "VALUES ($1)", RegexOptions.IgnoreCase);
        }

        // Parameters bind to :name in the SQL.
        public SqliteParameterCollection Parameters => command.Parameters;

        public int ExecuteNonQuery() => Execute(command.ExecuteNonQuery);

        public object ExecuteScalar() => Execute(command.ExecuteScalar);

        T Execute<T>(Func<T> run)
        {
            var statement = databaseStatement.Match(CommandText);
            if (statement.Success) {
                connection.Execute(statement.Groups[1].Value, statement.Groups[2].Value);
                return default;
            }
            command.Connection = connection.Database;
            command.Transaction = connection.Transaction(!CommandText.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase));
            return run();
        }
    }
}
