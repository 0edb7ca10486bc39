using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Npgsql;
using NpgsqlTypes;

namespace Privobex.Postgres
{
    /// <summary>
    /// Provides a PostgreSQL-specific implementation of <see cref="DatabaseContext"/>.
    /// </summary>
    public class PostgresDatabaseContext : DatabaseContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PostgresDatabaseContext"/> class.
        /// </summary>
        public PostgresDatabaseContext()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PostgresDatabaseContext"/> class
        /// with the optioning of retaining govenrance of the <see cref="DbConnection"/>.
        /// </summary>
        /// <param name="keepConnection">Indicates whether to retain ownership of the underlying <see cref="DbConnection"/>.</param>
        public PostgresDatabaseContext(bool keepConnection) : base(keepConnection)
        {
        }

        /// <summary>
        /// Creates a new <see cref="DbConnection"/> instance.
        /// </summary>
        /// <returns>New <see cref="DbConnection"/> instance.</returns>
        protected override DbConnection CreateConnection()
        {
            // The connection is returned already open; callers are expected not to open it again.
            DbConnection conn = new NpgsqlConnection(GetConnectionString());
            conn.Open();
            return conn;
        }
        /// <summary>
        /// Creates a new <see cref="DbConnection"/> instance.
        /// </summary>
        /// <returns>New <see cref="DbConnection"/> instance.</returns>
        protected override async Task<DbConnection> CreateConnectionAsync()
        {
            var conn = new NpgsqlConnection(this.GetConnectionString());
            await conn.OpenAsync().ConfigureAwait(false);
            return conn;
        }
        /// <summary>
        /// Creates a new <see cref="DbCommand"/> instance.
        /// </summary>
        /// <param name="storedProcName">Procedure or function name.</param>
        /// <param name="parameters">Parameters to include.</param>
        /// <returns>New <see cref="DbCommand"/> instance.</returns>
        protected override DbCommand CreateCommand(string storedProcName, GenericDbParameter[] parameters)
        {
            // The name is wrapped in double quotes with embedded quotes doubled, so it is matched
            // case-sensitively as a single identifier rather than folded to lower case or split on
            // dots.
            var command = new WrappedPgCommand()
            {
                CommandText = "\"" + storedProcName?.Replace("\"", "\"\"") + "\"",
                CommandType = CommandType.StoredProcedure
            };

            // A null Timeout leaves the Npgsql default command timeout in place.
            if (this.Timeout != null)
                command.CommandTimeout = this.Timeout.Value;

            // Each name has any leading '@' characters removed and "@@" prepended, so "@id", "id"
            // and "@@id" all become "@@id".
            foreach (var p in parameters)
            {
                command.Parameters.Add(new NpgsqlParameter()
                {
                    ParameterName = "@@" + p.Name.TrimStart('@'),
                    DbType = p.DbType,
                    Size = p.Size,
                    Direction = p.Direction,
                    Value = p.Value ?? DBNull.Value
                });
            }

            // The current user's name is always appended last as session_user_name, so every
            // stored function called through this context must accept that parameter. An empty
            // user name is sent as SQL NULL, not as an empty string.
            command.Parameters.Add(
                new NpgsqlParameter()
                {
                    ParameterName = "session_user_name",
                    DbType = DbType.String,
                    Size = 255,
                    Direction = ParameterDirection.Input,
                    Value = AH.NullIf(this.UserName, string.Empty) ?? (object)DBNull.Value
                }
            );
            return command;
        }
    }
}
