// Replacement for the Finisar.SQLite ADO.NET provider, which no package registry serves.
// It keeps only the members that MailMiner calls and hands the real work on to Mono.Data.Sqlite.
// Mono's classes are sealed, so these classes wrap them: parameters added to a command are
// copied onto the wrapped Mono command just before it runs.
using System.Collections;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteConnection : IDbConnection
	{
		internal readonly SqliteConnection Inner = new SqliteConnection();

		public string ConnectionString
		{
			get { return Inner.ConnectionString; }
			set { Inner.ConnectionString = value; }
		}
		public int ConnectionTimeout { get { return Inner.ConnectionTimeout; } }
		public string Database { get { return Inner.Database; } }
		public ConnectionState State { get { return Inner.State; } }

		public IDbTransaction BeginTransaction() { return Inner.BeginTransaction(); }
		public IDbTransaction BeginTransaction(IsolationLevel il) { return Inner.BeginTransaction(il); }
		public void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
		public void Open() { Inner.Open(); }
		public void Close() { Inner.Close(); }
		public IDbCommand CreateCommand() { return new SQLiteCommand(Inner.CreateCommand(), this); }
		public void Dispose() { Inner.Dispose(); }
	}

	public class SQLiteParameter : IDbDataParameter
	{
		public SQLiteParameter(string name, DbType type)
		{
			ParameterName = name;
			DbType = type;
		}

		public DbType DbType { get; set; }
		public ParameterDirection Direction { get; set; }
		public bool IsNullable { get { return true; } }
		public string ParameterName { get; set; }
		public string SourceColumn { get; set; }
		public DataRowVersion SourceVersion { get; set; }
		public object Value { get; set; }
		public byte Precision { get; set; }
		public byte Scale { get; set; }
		public int Size { get; set; }
	}

	public class SQLiteParameterCollection : ArrayList, IDataParameterCollection
	{
		public object this[string parameterName]
		{
			get { return this[IndexOf(parameterName)]; }
			set { this[IndexOf(parameterName)] = value; }
		}
		public bool Contains(string parameterName) { return IndexOf(parameterName) != -1; }
		public int IndexOf(string parameterName)
		{
			for (int i = 0; i < Count; i++)
			{
				if (((IDataParameter)this[i]).ParameterName == parameterName)
					return i;
			}
			return -1;
		}
		public void RemoveAt(string parameterName) { RemoveAt(IndexOf(parameterName)); }
	}

	public class SQLiteCommand : IDbCommand
	{
		internal readonly SqliteCommand Inner;
		private IDbConnection connection_;
		private readonly SQLiteParameterCollection parameters_ = new SQLiteParameterCollection();

		internal SQLiteCommand(SqliteCommand inner, IDbConnection connection)
		{
			Inner = inner;
			connection_ = connection;
		}

		public IDbConnection Connection
		{
			get { return connection_; }
			set
			{
				connection_ = value;
				Inner.Connection = ((SQLiteConnection)value).Inner;
			}
		}
		public IDbTransaction Transaction
		{
			get { return Inner.Transaction; }
			set { Inner.Transaction = (SqliteTransaction)value; }
		}
		public string CommandText
		{
			get { return Inner.CommandText; }
			set { Inner.CommandText = value; }
		}
		public int CommandTimeout
		{
			get { return Inner.CommandTimeout; }
			set { Inner.CommandTimeout = value; }
		}
		public CommandType CommandType
		{
			get { return Inner.CommandType; }
			set { Inner.CommandType = value; }
		}
		public UpdateRowSource UpdatedRowSource
		{
			get { return Inner.UpdatedRowSource; }
			set { Inner.UpdatedRowSource = value; }
		}
		public IDataParameterCollection Parameters { get { return parameters_; } }

		/// <summary>
		/// Copies the added parameters onto the Mono command, which binds them by name.
		/// </summary>
		internal SqliteCommand Prepared()
		{
			// Parameters are kept in a separate list and copied onto the Mono command at each
			// execution, unlike the real provider, which binds them directly; only the name,
			// DbType and Value are carried over.
			Inner.Parameters.Clear();
			foreach (IDbDataParameter p in parameters_)
			{
				SqliteParameter sp = new SqliteParameter(p.ParameterName, p.DbType);
				sp.Value = p.Value;
				Inner.Parameters.Add(sp);
			}
			return Inner;
		}

		public void Cancel() { Inner.Cancel(); }
		public IDbDataParameter CreateParameter() { return new SQLiteParameter(null, DbType.String); }
		public int ExecuteNonQuery() { return Prepared().ExecuteNonQuery(); }
		public IDataReader ExecuteReader() { return Prepared().ExecuteReader(); }
		public IDataReader ExecuteReader(CommandBehavior behavior) { return Prepared().ExecuteReader(behavior); }
		public object ExecuteScalar() { return Prepared().ExecuteScalar(); }
		public void Prepare() { Prepared().Prepare(); }
		public void Dispose() { Inner.Dispose(); }
	}

	public class SQLiteDataAdapter : DataAdapter, IDbDataAdapter
	{
		public IDbCommand SelectCommand { get; set; }
		public IDbCommand InsertCommand { get; set; }
		public IDbCommand UpdateCommand { get; set; }
		public IDbCommand DeleteCommand { get; set; }

		/// <summary>
		/// Only Fill is overridden, and it uses only SelectCommand; nothing here runs the insert,
		/// update or delete commands, which a real data adapter uses in Update.
		/// </summary>
		public override int Fill(DataSet dataSet)
		{
			SqliteDataAdapter adapter = new SqliteDataAdapter(((SQLiteCommand)SelectCommand).Prepared());
			return adapter.Fill(dataSet);
		}
	}
}
