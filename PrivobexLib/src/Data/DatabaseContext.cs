using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace Privobex.Data
{
    /// <summary>
    /// Runs stored procedures on a database; a provider supplies its connections and commands.
    /// </summary>
    public abstract class DatabaseContext : IDisposable
    {
        private readonly bool keepConnection;
        /// <summary>
        /// The kept connection; null until first use, and always null without keepConnection.
        /// </summary>
        private DbConnection connection;

        protected DatabaseContext()
        {
        }
        /// <param name="keepConnection">Whether one connection stays open for every call until the context is disposed.</param>
        protected DatabaseContext(bool keepConnection)
        {
            this.keepConnection = keepConnection;
        }

        /// <summary>
        /// Connection string that new contexts start with.
        /// </summary>
        public static string DefaultConnectionString { get; set; }

        public string ConnectionString { get; set; } = DefaultConnectionString;
        /// <summary>
        /// Command timeout in seconds; null leaves the provider's default.
        /// </summary>
        public int? Timeout { get; set; }
        /// <summary>
        /// Name of the user on whose behalf procedures run.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Returns a new, open connection.
        /// </summary>
        protected abstract DbConnection CreateConnection();
        protected abstract Task<DbConnection> CreateConnectionAsync();
        protected abstract DbCommand CreateCommand(string storedProcName, GenericDbParameter[] parameters);

        protected string GetConnectionString() => this.ConnectionString;

        /// <summary>
        /// Runs a stored procedure for its effects; output parameters get their values back.
        /// </summary>
        public void ExecuteNonQuery(string storedProcName, params GenericDbParameter[] parameters)
        {
            var connection = this.OpenConnection();
            try
            {
                using (var command = this.CreateCommand(storedProcName, parameters, connection))
                {
                    command.ExecuteNonQuery();
                    CopyOutputValues(command, parameters);
                }
            }
            finally
            {
                this.ReleaseConnection(connection);
            }
        }
        public async Task ExecuteNonQueryAsync(string storedProcName, params GenericDbParameter[] parameters)
        {
            var connection = await this.OpenConnectionAsync().ConfigureAwait(false);
            try
            {
                using (var command = this.CreateCommand(storedProcName, parameters, connection))
                {
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    CopyOutputValues(command, parameters);
                }
            }
            finally
            {
                this.ReleaseConnection(connection);
            }
        }

        /// <summary>
        /// Runs a stored procedure and returns one table for each of its result sets.
        /// </summary>
        public DataSet ExecuteDataSet(string storedProcName, params GenericDbParameter[] parameters)
        {
            var connection = this.OpenConnection();
            try
            {
                var dataSet = new DataSet();
                using (var command = this.CreateCommand(storedProcName, parameters, connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            var table = dataSet.Tables.Add();
                            AddColumns(table, reader);
                            while (reader.Read())
                                AddRow(table, reader);
                        }
                        while (reader.NextResult());
                    }

                    CopyOutputValues(command, parameters);
                }

                return dataSet;
            }
            finally
            {
                this.ReleaseConnection(connection);
            }
        }
        public async Task<DataSet> ExecuteDataSetAsync(string storedProcName, params GenericDbParameter[] parameters)
        {
            var connection = await this.OpenConnectionAsync().ConfigureAwait(false);
            try
            {
                var dataSet = new DataSet();
                using (var command = this.CreateCommand(storedProcName, parameters, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        do
                        {
                            var table = dataSet.Tables.Add();
                            AddColumns(table, reader);
                            while (await reader.ReadAsync().ConfigureAwait(false))
                                AddRow(table, reader);
                        }
                        while (await reader.NextResultAsync().ConfigureAwait(false));
                    }

                    CopyOutputValues(command, parameters);
                }

                return dataSet;
            }
            finally
            {
                this.ReleaseConnection(connection);
            }
        }

        /// <summary>
        /// Closes the kept connection, if any.
        /// </summary>
        public void Dispose()
        {
            this.connection?.Dispose();
            this.connection = null;
        }

        /// <summary>
        /// Returns the kept connection, else a new one, which is kept when keepConnection is set.
        /// </summary>
        private DbConnection OpenConnection() => this.connection ?? this.KeepConnection(this.CreateConnection());
        private async Task<DbConnection> OpenConnectionAsync() => this.connection ?? this.KeepConnection(await this.CreateConnectionAsync().ConfigureAwait(false));
        private DbConnection KeepConnection(DbConnection connection)
        {
            if (this.keepConnection)
                this.connection = connection;

            return connection;
        }
        private void ReleaseConnection(DbConnection connection)
        {
            if (connection != this.connection)
                connection.Dispose();
        }
        private DbCommand CreateCommand(string storedProcName, GenericDbParameter[] parameters, DbConnection connection)
        {
            var command = this.CreateCommand(storedProcName, parameters);
            command.Connection = connection;
            return command;
        }
        /// <summary>
        /// The provider's command holds the given parameters first and in order.
        /// </summary>
        private static void CopyOutputValues(DbCommand command, GenericDbParameter[] parameters)
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].Direction != ParameterDirection.Input)
                    parameters[i].Value = command.Parameters[i].Value;
            }
        }
        private static void AddColumns(DataTable table, DbDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
        }
        private static void AddRow(DataTable table, DbDataReader reader)
        {
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            table.Rows.Add(values);
        }
    }
}
