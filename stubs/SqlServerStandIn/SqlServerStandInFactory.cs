// SQL Server stand-in (stubs/): SQL Server can't be had here. Registered in <system.data><DbProviderFactories>
// with invariant "SqlServerStandIn", it opens SQLite (Mono.Data.Sqlite) with the connection string as given
// and rewrites only the T-SQL forms of LINQ to SQL that SQLite lacks (TSql.ToSqlite).
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        /// <summary>
        /// Only connections are created here, so commands, parameters and the rest fall back to
        /// DbProviderFactory's defaults, unlike SqlClientFactory, which creates each of them.
        /// </summary>
        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }
    }

    public class StandInConnection : DbConnection
    {
        internal readonly SqliteConnection Inner = new SqliteConnection();

        // LINQ to SQL reads MultipleActiveResultSets here: SQLite keeps several readers open on one connection.
        public override string ConnectionString
        {
            get { return Inner.ConnectionString + ";MultipleActiveResultSets=True"; }
            set { Inner.ConnectionString = value; }
        }

        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new StandInTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// SQLite's transaction, shown under the stand-in connection that began it.
    /// </summary>
    public class StandInTransaction : DbTransaction
    {
        internal readonly SqliteTransaction Inner;
        private readonly StandInConnection _connection;

        public StandInTransaction(StandInConnection connection, SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection { get { return _connection; } }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A SQLite command whose text is rewritten from T-SQL when it is set.
    /// </summary>
    public class StandInCommand : DbCommand
    {
        private readonly SqliteCommand _inner = new SqliteCommand();
        private StandInConnection _connection;
        private StandInTransaction _transaction;

        public override string CommandText
        {
            get { return _inner.CommandText; }
            // Reading CommandText gives the rewritten SQLite text, not the T-SQL that was set,
            // unlike SqlCommand, which gives back the text it was set to.
            set { _inner.CommandText = TSql.ToSqlite(value); }
        }

        public override int CommandTimeout { get { return _inner.CommandTimeout; } set { _inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return _inner.CommandType; } set { _inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return _inner.UpdatedRowSource; } set { _inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return _inner.Parameters; } }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (StandInConnection)value;
                _inner.Connection = _connection == null ? null : _connection.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set
            {
                _transaction = (StandInTransaction)value;
                _inner.Transaction = _transaction == null ? null : _transaction.Inner;
            }
        }

        public override void Cancel() { _inner.Cancel(); }
        public override void Prepare() { _inner.Prepare(); }
        public override int ExecuteNonQuery() { return _inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return _inner.ExecuteScalar(); }
        protected override DbParameter CreateDbParameter() { return _inner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return _inner.ExecuteReader(behavior); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
