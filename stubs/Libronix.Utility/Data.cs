// Stand-in for the outside Libronix.Utility.Data library: a database connector over
// Microsoft.Data.Sqlite, with only the members that the sync library calls.
using System;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Libronix.Utility.Data
{
	public interface IConnector : IDisposable
	{
		IDisposable OpenConnection();
		IDisposable BeginTransaction();
		void CommitTransaction();
		int ExecuteNonQuery(string sql, params object[] nameValuePairs);
		T ExecuteScalar<T>(string sql, params object[] nameValuePairs);
		IDataReader ExecuteReader(string sql, params object[] nameValuePairs);
	}

	public sealed class SqliteConnector : IConnector
	{
		public SqliteConnector(string connectionString) => m_connection = new SqliteConnection(connectionString);

		public IDisposable OpenConnection()
		{
			if (m_connection.State != ConnectionState.Open)
				m_connection.Open();
			return Scope.Create(m_connection.Close);
		}

		// Disposing the returned scope rolls back the transaction unless it was committed.
		public IDisposable BeginTransaction()
		{
			if (m_transaction != null)
				throw new InvalidOperationException("A transaction is already open.");
			OpenConnection();
			m_transaction = m_connection.BeginTransaction();
			return Scope.Create(() => DisposableUtility.Dispose(ref m_transaction));
		}

		public void CommitTransaction()
		{
			if (m_transaction == null)
				throw new InvalidOperationException("No transaction is open.");
			m_transaction.Commit();
			DisposableUtility.Dispose(ref m_transaction);
		}

		public int ExecuteNonQuery(string sql, params object[] nameValuePairs)
		{
			using (var command = CreateCommand(sql, nameValuePairs))
				return command.ExecuteNonQuery();
		}

		public T ExecuteScalar<T>(string sql, params object[] nameValuePairs)
		{
			using (var command = CreateCommand(sql, nameValuePairs))
				return DataRecordUtility.ConvertValue<T>(command.ExecuteScalar());
		}

		// The command stays alive with its reader; disposing the command would close the reader.
		public IDataReader ExecuteReader(string sql, params object[] nameValuePairs) => CreateCommand(sql, nameValuePairs).ExecuteReader();

		public void Dispose()
		{
			DisposableUtility.Dispose(ref m_transaction);
			m_connection.Dispose();
		}

		private SqliteCommand CreateCommand(string sql, object[] nameValuePairs)
		{
			if (nameValuePairs.Length % 2 != 0)
				throw new ArgumentException("Parameters must be name/value pairs.", nameof(nameValuePairs));
			OpenConnection();
			var command = m_connection.CreateCommand();
			command.CommandText = sql;
			command.Transaction = m_transaction;
			for (int index = 0; index < nameValuePairs.Length; index += 2)
				command.Parameters.AddWithValue("@" + (string) nameValuePairs[index], nameValuePairs[index + 1] ?? DBNull.Value);
			return command;
		}

		private readonly SqliteConnection m_connection;
		private SqliteTransaction m_transaction;
	}

	public static class DataRecordUtility
	{
		public static T GetValue<T>(this IDataRecord record, int index) => ConvertValue<T>(record.GetValue(index));

		public static void GetValues<T1, T2, T3, T4>(this IDataRecord record, out T1 value1, out T2 value2, out T3 value3, out T4 value4)
		{
			value1 = record.GetValue<T1>(0);
			value2 = record.GetValue<T2>(1);
			value3 = record.GetValue<T3>(2);
			value4 = record.GetValue<T4>(3);
		}

		// Converts SQLite's long, double, text and blob values to the requested type; null and DB null give the default.
		internal static T ConvertValue<T>(object value)
		{
			if (value == null || value is DBNull)
				return default;
			if (value is T typed)
				return typed;
			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (type == typeof(bool))
				return (T) (object) (Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0);
			return (T) Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
	}
}
