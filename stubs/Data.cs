// Stand-in for the product's framework (Welririx.Core.Data): a provider over one SQLite database file
// attached as schema CDR, keyset paging and the insert and update builders, handing on to
// Microsoft.Data.Sqlite; only the members that the journal run calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Core.Security;
using Welririx.Resources;

namespace Welririx.Core.Data
{
    /// <summary>
    /// A connection to the database file, attached as schema CDR. A transaction holds the connection
    /// until commit or rollback; other commands on this provider wait for it.
    /// </summary>
    public class CDBProvider
    {
        #region Fields

        private readonly string _databaseFile;
        private readonly SqliteConnection _connection;
        private SqliteTransaction _transaction;

        #endregion

        #region Constructors

        public CDBProvider(string databaseFile)
        {
            _databaseFile = databaseFile;
            _connection = new SqliteConnection("Data Source=:memory:");
            _connection.Open();
            NonQuery("ATTACH DATABASE @file AS CDR", new (string, object)[] { ("@file", databaseFile) });
            SqlBuilder = new SqlBuilderFactory(this);
        }

        #endregion

        #region Properties

        public SqlBuilderFactory SqlBuilder { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Opens another connection to the same file.
        /// </summary>
        public CDBProvider Clone() => new CDBProvider(_databaseFile);

        public Result BeginTransaction(string name)
        {
            Monitor.Enter(_connection);
            try
            {
                _transaction = _connection.BeginTransaction();
                return Result.Success;
            }
            catch (Exception ex)
            {
                Monitor.Exit(_connection);
                return new Result(name, 0L, ResultSeverity.Error, ex);
            }
        }

        public Result Commit(string name) => EndTransaction(name, true);

        public Result Rollback(string name) => EndTransaction(name, false);

        private Result EndTransaction(string name, bool commit)
        {
            if (_transaction == null || !Monitor.IsEntered(_connection))
            {
                return new Result(0L, ResultSeverity.Error, name + ": no transaction is open");
            }
            try
            {
                if (commit)
                {
                    _transaction.Commit();
                }
                else
                {
                    _transaction.Rollback();
                }
                return Result.Success;
            }
            catch (Exception ex)
            {
                return new Result(name, 0L, ResultSeverity.Error, ex);
            }
            finally
            {
                _transaction.Dispose();
                _transaction = null;
                Monitor.Exit(_connection);
            }
        }

        /// <summary>
        /// Runs a query; each column keeps the types of the values read.
        /// </summary>
        internal DataTable Query(string sql, params (string Name, object Value)[] values)
        {
            return Run(sql, values, command =>
            {
                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        table.Rows.Add(row);
                    }
                }
                return table;
            });
        }

        internal int NonQuery(string sql, IEnumerable<(string Name, object Value)> values) => Run(sql, values, c => c.ExecuteNonQuery());

        internal Result Execute(string sql, params (string Name, object Value)[] values)
        {
            try
            {
                NonQuery(sql, values);
                return Result.Success;
            }
            catch (Exception ex)
            {
                return new Result(this, 0L, ResultSeverity.Error, ex);
            }
        }

        private T Run<T>(string sql, IEnumerable<(string Name, object Value)> values, Func<SqliteCommand, T> run)
        {
            lock (_connection)
            {
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Transaction = _transaction;
                    foreach (var (name, value) in values)
                    {
                        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                    }
                    return run(command);
                }
            }
        }

        public override string ToString() => "CDBProvider(" + _databaseFile + ")";

        #endregion
    }

    /// <summary>
    /// A named, typed parameter of a statement.
    /// </summary>
    public class DBParameter
    {
        public DBParameter(string name, DbType dbType)
        {
            Name = name;
            DbType = dbType;
        }

        public string Name { get; }

        public DbType DbType { get; }

        public object Value { get; set; }
    }

    /// <summary>
    /// Creates the SQL builders of a provider for the table of a component type.
    /// </summary>
    public class SqlBuilderFactory
    {
        private static readonly Dictionary<Type, string> _tables = new Dictionary<Type, string>
        {
            { typeof(IJournal), "CDR.JOURNAL" },
            { typeof(Welririx.CDR.IFeeTransaction), "CDR.APTRN" },
        };

        private readonly CDBProvider _provider;

        internal SqlBuilderFactory(CDBProvider provider)
        {
            _provider = provider;
        }

        public IInsertSqlBuilder CreateInsertBuilder<T>() => new InsertSqlBuilder(_provider, _tables[typeof(T)]);

        public IUpdateSqlBuilder CreateUpdateBuilder<T>() => new UpdateSqlBuilder(_provider, _tables[typeof(T)]);
    }
}

namespace Welririx.Core.Data.Paging
{
    /// <summary>
    /// Keyset paging over a free-form query on the current user's provider: each page holds at most
    /// MaxRecords rows after the last primary key of the page before.
    /// </summary>
    public class StaticFreeformPager
    {
        private readonly string _sql;

        internal StaticFreeformPager(string select, string from, string where, string orderBy)
        {
            _sql = select + from + "WHERE " + where + orderBy + " LIMIT @p_Limit";
        }

        public List<DBParameter> Params { get; } = new List<DBParameter>();

        public string PrimaryKeyParameterName => "@p_PrimaryKey";

        public int MaxRecords { get; set; }

        public string ResultPrimaryKeyColumn { get; set; }

        public object SyncLock { get; } = new object();

        public DataTable DataTable { get; private set; }

        /// <summary>
        /// Loads the next page; false when no page follows it.
        /// </summary>
        public bool PageNext()
        {
            var key = Params.First(p => p.Name == PrimaryKeyParameterName);
            key.Value = key.Value ?? 0;
            var values = Params.Select(p => (p.Name, p.Value)).Append(("@p_Limit", (object)(MaxRecords + 1))).ToArray();
            var table = UserSecurityService.CurrentUser.UsersDefaultProvider.Query(_sql, values);
            var more = table.Rows.Count > MaxRecords;
            if (more)
            {
                table.Rows.RemoveAt(MaxRecords);
            }
            if (table.Rows.Count > 0)
            {
                key.Value = table.Rows[table.Rows.Count - 1][ResultPrimaryKeyColumn];
            }
            DataTable = table;
            return more;
        }
    }

    /// <summary>
    /// Creates pagers.
    /// </summary>
    public static class PagerFactory
    {
        public static StaticFreeformPager CreateStaticFreeformPagerFor<T>(string select, string from, string where, string orderBy) =>
            new StaticFreeformPager(select, from, where, orderBy);
    }
}

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// A builder of statements for one table.
    /// </summary>
    public interface ITableInfoSqlBuilder
    {
        CDBProvider Provider { get; }

        Result Execute(bool stopOnFailure, ref int rowsAffected);

        void ClearValues();
    }

    /// <summary>
    /// Stages rows, each associated with an object, and inserts them.
    /// </summary>
    public interface IInsertSqlBuilder : ITableInfoSqlBuilder
    {
        bool BindIdentity { get; set; }

        event EventHandler<SqlBuilderExecutionResultArgs> AfterExecution;

        IInsertSqlBuilder AssociateWith(object associated);

        IInsertSqlBuilder SetValueFor(string column, object value, Type type);
    }

    /// <summary>
    /// Updates the rows that its where values match.
    /// </summary>
    public interface IUpdateSqlBuilder : ITableInfoSqlBuilder
    {
        void SetLiteralValueFor(string column, string literal);

        WhereClause Where { get; }
    }

    /// <summary>
    /// The values a column of the where clause may take; an empty clause matches no row.
    /// </summary>
    public class WhereClause
    {
        internal Dictionary<string, List<object>> Values { get; } = new Dictionary<string, List<object>>();

        public void SetValueFor(string column, object value, Type type, bool replace)
        {
            if (replace || !Values.ContainsKey(column))
            {
                Values[column] = new List<object>();
            }
            Values[column].Add(Convert.ChangeType(value, type));
        }
    }

    /// <summary>
    /// Base of the builders: the table, the provider and execution.
    /// </summary>
    public abstract class TableInfoSqlBuilder : ITableInfoSqlBuilder
    {
        protected TableInfoSqlBuilder(CDBProvider provider, string table)
        {
            Provider = provider;
            Table = table;
        }

        public CDBProvider Provider { get; }

        protected string Table { get; }

        public abstract Result Execute(bool stopOnFailure, ref int rowsAffected);

        public abstract void ClearValues();
    }

    internal class InsertSqlBuilder : TableInfoSqlBuilder, IInsertSqlBuilder
    {
        private readonly List<(object Associated, Dictionary<string, object> Values)> _rows =
            new List<(object, Dictionary<string, object>)>();

        public InsertSqlBuilder(CDBProvider provider, string table) : base(provider, table) { }

        public bool BindIdentity { get; set; }

        public event EventHandler<SqlBuilderExecutionResultArgs> AfterExecution;

        public IInsertSqlBuilder AssociateWith(object associated)
        {
            _rows.Add((associated, new Dictionary<string, object>()));
            return this;
        }

        public IInsertSqlBuilder SetValueFor(string column, object value, Type type)
        {
            _rows.Last().Values[column] = value == null || value is DBNull ? DBNull.Value : Convert.ChangeType(value, type);
            return this;
        }

        public override Result Execute(bool stopOnFailure, ref int rowsAffected)
        {
            var result = Result.Success;
            var failures = new List<(object, Result)>();
            foreach (var (associated, values) in _rows)
            {
                var sql = "INSERT INTO " + Table + " (" + string.Join(", ", values.Keys) + ") VALUES (" +
                    string.Join(", ", values.Keys.Select(k => "@" + k)) + ")";
                try
                {
                    rowsAffected += Provider.NonQuery(sql, values.Select(v => ("@" + v.Key, v.Value)));
                }
                catch (Exception ex)
                {
                    var failure = new Result(associated, 0L, ResultSeverity.Error, ex);
                    failures.Add((associated, failure));
                    result += failure;
                    if (stopOnFailure)
                    {
                        break;
                    }
                }
            }
            AfterExecution?.Invoke(this, new SqlBuilderExecutionResultArgs(failures));
            return result;
        }

        public override void ClearValues() => _rows.Clear();
    }

    internal class UpdateSqlBuilder : TableInfoSqlBuilder, IUpdateSqlBuilder
    {
        private readonly Dictionary<string, string> _literals = new Dictionary<string, string>();

        public UpdateSqlBuilder(CDBProvider provider, string table) : base(provider, table) { }

        public WhereClause Where { get; } = new WhereClause();

        public void SetLiteralValueFor(string column, string literal) => _literals[column] = literal;

        public override Result Execute(bool stopOnFailure, ref int rowsAffected)
        {
            var values = new List<(string, object)>();
            var conditions = new List<string>();
            foreach (var where in Where.Values)
            {
                values.AddRange(where.Value.Select((value, i) => ("@" + where.Key + i, value)));
                conditions.Add(where.Key + " IN (" + string.Join(", ", where.Value.Select((value, i) => "@" + where.Key + i)) + ")");
            }
            var sql = "UPDATE " + Table + " SET " + string.Join(", ", _literals.Select(l => l.Key + " = " + l.Value)) +
                " WHERE " + string.Join(" AND ", conditions.DefaultIfEmpty("0 = 1"));
            try
            {
                rowsAffected += Provider.NonQuery(sql, values);
                return Result.Success;
            }
            catch (Exception ex)
            {
                return new Result(this, 0L, ResultSeverity.Error, ex);
            }
        }

        public override void ClearValues()
        {
            _literals.Clear();
            Where.Values.Clear();
        }
    }

    /// <summary>
    /// What an execution reports: the associated objects whose rows failed.
    /// </summary>
    public class SqlBuilderExecutionResultArgs : EventArgs
    {
        private readonly List<(object Associated, Result Result)> _failures;

        internal SqlBuilderExecutionResultArgs(List<(object, Result)> failures)
        {
            _failures = failures;
        }

        public IEnumerable<AssociatedObjectResult<T>> GetResultFailures<T>() =>
            _failures.Where(f => f.Associated is T).Select(f => new AssociatedObjectResult<T>((T)f.Associated, f.Result));
    }

    /// <summary>
    /// A failed row's object and result.
    /// </summary>
    public class AssociatedObjectResult<T>
    {
        public AssociatedObjectResult(T associated, Result result)
        {
            Associated = associated;
            Result = result;
        }

        public T Associated { get; }

        public Result Result { get; }
    }
}
