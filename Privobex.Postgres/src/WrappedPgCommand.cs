/*
 * Wraps an NpgsqlCommand as a DbCommand so that a function returning refcursors reads like one
 * returning ordinary result sets. Reader execution first makes sure the command runs inside a
 * transaction, then runs the command. If the only column is a refcursor, it reads the cursor
 * names, closes that reader and runs a second command that fetches and closes each cursor. The
 * caller gets that second reader. Other executions and properties pass straight through to the
 * inner command without starting a transaction. Disposal commits any transaction begun here and
 * disposes both commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Privobex.Postgres
{
    internal sealed class WrappedPgCommand : DbCommand
    {
        private NpgsqlCommand command;
        /// <summary>
        /// Set only by EnsureTransaction when the caller supplied no transaction. PostgreSQL
        /// refcursors stay open only within their transaction, so this must outlive the first
        /// reader until the FETCH runs.
        /// </summary>
        private NpgsqlTransaction implicitTransaction;
        /// <summary>
        /// Kept so the FETCH command is disposed with this wrapper; the reader it returned belongs
        /// to the caller.
        /// </summary>
        private NpgsqlCommand secondaryCommand;

        public WrappedPgCommand(string text, NpgsqlConnection connection, NpgsqlTransaction transaction)
            : this(new NpgsqlCommand(text, connection, transaction))
        {
        }
        public WrappedPgCommand(string text, NpgsqlConnection connection)
            : this(new NpgsqlCommand(text, connection))
        {
        }
        public WrappedPgCommand(NpgsqlCommand command)
        {
            this.command = command;
        }
        public WrappedPgCommand()
           : this(new NpgsqlCommand())
        {
        }

        public override string CommandText
        {
            get { return this.command.CommandText; }
            set { this.command.CommandText = value; }
        }
        public override int CommandTimeout
        {
            get { return this.command.CommandTimeout; }
            set { this.command.CommandTimeout = value; }
        }
        public override CommandType CommandType
        {
            get { return this.command.CommandType; }
            set { this.command.CommandType = value; }
        }
        public override bool DesignTimeVisible
        {
            get { return this.command.DesignTimeVisible; }
            set { this.command.DesignTimeVisible = value; }
        }
        public override UpdateRowSource UpdatedRowSource
        {
            get { return this.command.UpdatedRowSource; }
            set { this.command.UpdatedRowSource = value; }
        }
        /// <summary>
        /// Declared with new rather than override, so callers holding this type get the
        /// Npgsql-typed collection that CreateCommand adds NpgsqlParameter objects to.
        /// </summary>
        public NpgsqlParameterCollection Parameters => this.command.Parameters;
        protected override DbConnection DbConnection
        {
            get { return this.command.Connection; }
            set { this.command.Connection = (NpgsqlConnection)value; }
        }
        protected override DbParameterCollection DbParameterCollection => this.Parameters;
        protected override DbTransaction DbTransaction
        {
            get { return this.command.Transaction; }
            set { this.command.Transaction = (NpgsqlTransaction)value; }
        }

        public override void Cancel() => this.command.Cancel();
        public override int ExecuteNonQuery() => this.command.ExecuteNonQuery();
        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => this.command.ExecuteNonQueryAsync(cancellationToken);
        public override object ExecuteScalar() => this.command.ExecuteScalar();
        public override Task<object> ExecuteScalarAsync(CancellationToken cancellationToken) => this.command.ExecuteScalarAsync(cancellationToken);
        public override void Prepare() => this.command.Prepare();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Commit must come before Dispose, because disposing an uncommitted Npgsql
                // transaction rolls it back. A transaction supplied by the caller is not stored
                // here and is left for the caller to finish.
                this.implicitTransaction?.Commit();
                this.implicitTransaction?.Dispose();
                this.command?.Dispose();
                this.secondaryCommand?.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override DbParameter CreateDbParameter() => new NpgsqlParameter();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            NpgsqlDataReader reader = null;

            try
            {
                // Runs before execution so that any refcursors the function returns are still open
                // when the secondary FETCH runs.
                this.EnsureTransaction();
                reader = this.command.ExecuteReader(behavior);
                // For a refcursor result this reads every row, leaving the reader exhausted.
                // Otherwise nothing is read and the caller gets the reader untouched.
                var cursors = GetCursorsIfDataSet(reader);
                if (cursors != null)
                {
                    // Npgsql allows only one open reader per connection, so the first reader is
                    // disposed before the secondary command executes on the same connection.
                    reader.Dispose();
                    reader = null;
                    // With cursors "a" and "b" the text is FETCH ALL "a"; CLOSE "a"; FETCH ALL
                    // "b"; CLOSE "b";. Each FETCH yields one result set and each CLOSE yields
                    // none, so the caller moves between cursors with NextResult.
                    this.secondaryCommand = this.CreateSecondaryCommand(cursors);
                    return this.secondaryCommand.ExecuteReader(behavior);
                }

                return reader;
            }
            catch
            {
                // Reader is null here once it has been handed off or disposed, so only a reader
                // still open from a failure is released before rethrowing.
                reader?.Dispose();
                throw;
            }
        }
        protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        {
            NpgsqlDataReader reader = null;

            try
            {
                this.EnsureTransaction();
                reader = await this.command.ExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false);
                // Same detection as the synchronous path, but rows are read with ReadAsync so the
                // token can cancel a long cursor list.
                var cursors = await GetCursorsIfDataSetAsync(reader, cancellationToken).ConfigureAwait(false);
                if (cursors != null)
                {
                    reader.Dispose();
                    reader = null;
                    this.secondaryCommand = this.CreateSecondaryCommand(cursors);
                    return await this.secondaryCommand.ExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false);
                }

                return reader;
            }
            catch
            {
                reader?.Dispose();
                throw;
            }
        }

        private NpgsqlCommand CreateSecondaryCommand(List<string> cursors)
        {
            // Cursor names are wrapped in double quotes with embedded quotes doubled, matching
            // PostgreSQL identifier quoting. The command shares the inner command's connection and
            // transaction, so the cursors are still visible to it.
            return new NpgsqlCommand(string.Join(" ", cursors.Select(c => string.Format("FETCH ALL \"{0}\"; CLOSE \"{1}\";", c?.Replace("\"", "\"\""), c?.Replace("\"", "\"\"")))), this.command.Connection, this.command.Transaction)
            {
                // Copies the timeout so the FETCH has the same limit as the original call.
                CommandTimeout = this.CommandTimeout
            };
        }
        private static List<string> GetCursorsIfDataSet(NpgsqlDataReader reader)
        {
            var cols = reader.GetColumnSchema();
            // A result counts as cursors only when there is exactly one column and its type name
            // is refcursor, compared ignoring case. Any other shape returns null.
            if (cols != null && cols.Count == 1 && string.Equals(cols[0].DataTypeName, "refcursor", StringComparison.OrdinalIgnoreCase))
            {
                var cursors = new List<string>();
                while (reader.Read())
                    cursors.Add(reader.GetString(0));

                return cursors;
            }

            return null;
        }
        private static async Task<List<string>> GetCursorsIfDataSetAsync(NpgsqlDataReader reader, CancellationToken cancellationToken)
        {
            var cols = reader.GetColumnSchema();
            if (cols != null && cols.Count == 1 && string.Equals(cols[0].DataTypeName, "refcursor", StringComparison.OrdinalIgnoreCase))
            {
                var cursors = new List<string>();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    cursors.Add(reader.GetString(0));

                return cursors;
            }

            return null;
        }

        private void EnsureTransaction()
        {
            if (this.command.Transaction == null)
            {
                // Uses the inner command's connection, so a Connection must be assigned before a
                // reader is executed.
                this.implicitTransaction = this.command.Connection.BeginTransaction();
                this.command.Transaction = this.implicitTransaction;
            }
        }
    }
}
