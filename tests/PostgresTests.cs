/*
 * Runs PostgresDatabaseContext against a live PostgreSQL server whose connection string comes from
 * an environment variable. The fixture is created once for the test class and recreates the Items
 * table and the functions the tests call. Each function takes its parameters with an "@" prefix
 * and a final session_user_name argument, which the context fills from UserName. Tests call these
 * functions by name and check the resulting DataSet, output parameters, session state on kept
 * connections and command timeouts.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using Privobex.Data;
using Privobex.Postgres;
using Xunit;

namespace Privobex.Tests
{
    /// <summary>
    /// Creates the test functions, in the conventions of the first commit: quoted names,
    /// parameters named "@Name", session_user_name last.
    /// </summary>
    public sealed class PostgresFixture
    {
        /// <summary>
        /// Read at type initialisation, so an unset variable fails these tests with an exception
        /// naming it instead of a connection error.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("PRIVOBEX_TEST_CONNECTION")
            ?? throw new InvalidOperationException("PRIVOBEX_TEST_CONNECTION is not set; run the tests with ./test.sh.");

        public PostgresFixture()
        {
            // Dropping and recreating Items gives each fixture an empty table, and CREATE OR
            // REPLACE lets the functions be redefined on every run.
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(@"
DROP TABLE IF EXISTS ""Items"";
CREATE TABLE ""Items"" (""Item_Name"" text NOT NULL);
CREATE OR REPLACE FUNCTION ""GetSquares""(""@Count"" int, session_user_name text)
    RETURNS TABLE(""Number"" int, ""Square"" int) AS $$ SELECT n, n * n FROM generate_series(1, ""@Count"") n $$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION ""GetUser""(session_user_name text)
    RETURNS TABLE(""User_Name"" text, ""Is_Null"" boolean) AS $$ SELECT session_user_name, session_user_name IS NULL $$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION ""AddItem""(""@Item_Name"" text, session_user_name text) RETURNS SETOF refcursor AS $$
DECLARE items refcursor := 'items'; total refcursor := 'total';
BEGIN
    INSERT INTO ""Items"" VALUES (""@Item_Name"");
    OPEN items FOR SELECT ""Item_Name"" FROM ""Items"" ORDER BY ""Item_Name"";
    RETURN NEXT items;
    OPEN total FOR SELECT count(*)::int AS ""Item_Count"" FROM ""Items"";
    RETURN NEXT total;
END $$ LANGUAGE plpgsql;
CREATE OR REPLACE FUNCTION ""CountItems""(""@Prefix"" text, OUT ""@Item_Count"" int, session_user_name text) AS $$
    SELECT count(*)::int FROM ""Items"" WHERE ""Item_Name"" LIKE ""@Prefix"" || '%' $$ LANGUAGE sql;
CREATE OR REPLACE FUNCTION ""Remember""(""@Value"" text, session_user_name text) RETURNS TABLE(""Previous"" text) AS $$
BEGIN
    ""Previous"" := current_setting('privobex.value', true);
    PERFORM set_config('privobex.value', ""@Value"", false);
    RETURN NEXT;
END $$ LANGUAGE plpgsql;
CREATE OR REPLACE FUNCTION ""Sleep""(""@Seconds"" float8, session_user_name text) RETURNS void AS $$ SELECT pg_sleep(""@Seconds"") $$ LANGUAGE sql;
", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }

    public class PostgresTests : IClassFixture<PostgresFixture>
    {
        /// <summary>
        /// Each call builds a new context, and only the session-state test passes keepConnection as
        /// true.
        /// </summary>
        private static PostgresDatabaseContext Context(bool keepConnection = false) => new PostgresDatabaseContext(keepConnection) { ConnectionString = PostgresFixture.ConnectionString };
        private static GenericDbParameter Text(string name, string value) => new GenericDbParameter { Name = name, DbType = DbType.String, Value = value };

        [Fact]
        public void FunctionReturnsRowsForItsParameter()
        {
            // Count 3 makes generate_series yield 1, 2 and 3, so Square holds 1, 4 and 9 in a
            // single result table.
            var table = Context().ExecuteDataSet("GetSquares", new GenericDbParameter { Name = "@Count", DbType = DbType.Int32, Value = 3 }).Tables.Cast<DataTable>().Single();

            Assert.Equal(new[] { "Number", "Square" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { 1, 4, 9 }, table.Rows.Cast<DataRow>().Select(r => (int)r["Square"]));
        }

        [Fact]
        public void UserNameReachesSessionUserName()
        {
            var context = Context();
            context.UserName = "alice";
            Assert.Equal("alice", context.ExecuteDataSet("GetUser").Tables[0].Rows[0]["User_Name"]);

            // An empty user name reaches GetUser as NULL, which the function reports through
            // Is_Null.
            context.UserName = "";
            Assert.True((bool)context.ExecuteDataSet("GetUser").Tables[0].Rows[0]["Is_Null"]);
        }

        [Fact]
        public async Task RefcursorsAreReadAsResultSetsAndTheInsertIsCommitted()
        {
            // AddItem returns two refcursors, and each becomes a table: the item names in order,
            // then the total count.
            var sync = Context().ExecuteDataSet("AddItem", Text("@Item_Name", "b-sync"));
            var async = await Context().ExecuteDataSetAsync("AddItem", Text("@Item_Name", "a-async"));

            Assert.Equal(2, sync.Tables.Count);
            // Ordering by name puts "a-async" before "b-sync", although the sync call inserted
            // first.
            Assert.Equal(new[] { "a-async", "b-sync" }, async.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["Item_Name"]).Where(n => n.Contains("-")));
            Assert.Equal(async.Tables[0].Rows.Count, async.Tables[1].Rows[0]["Item_Count"]);

            // A new connection sees both rows: each call's implicit transaction was committed.
            var count = new GenericDbParameter { Name = "@Item_Count", DbType = DbType.Int32, Direction = ParameterDirection.Output };
            // The same output parameter receives the OUT value on each call: 1 for the prefix
            // "b-", then the full row count for the empty prefix, where LIKE '%' matches every
            // name.
            Context().ExecuteNonQuery("CountItems", Text("@Prefix", "b-"), count);
            Assert.Equal(1, count.Value);
            await Context().ExecuteNonQueryAsync("CountItems", Text("@Prefix", ""), count);
            Assert.Equal(async.Tables[0].Rows.Count, count.Value);
        }

        [Fact]
        public void KeptConnectionKeepsSessionStateUntilDisposed()
        {
            using (var kept = Context(keepConnection: true))
            {
                // Remember stores its value with set_config at session level and returns the
                // previous value, so on the kept connection the second call sees "first".
                kept.ExecuteDataSet("Remember", Text("@Value", "first"));
                Assert.Equal("first", kept.ExecuteDataSet("Remember", Text("@Value", "second")).Tables[0].Rows[0]["Previous"]);
            }

            var separate = Context();
            separate.ExecuteDataSet("Remember", Text("@Value", "first"));
            // Separate contexts do not carry the setting over, so the second call must not see
            // "first".
            Assert.NotEqual("first", separate.ExecuteDataSet("Remember", Text("@Value", "second")).Tables[0].Rows[0]["Previous"]);
        }

        [Fact]
        public void TimeoutEndsASlowFunction()
        {
            var context = Context();
            // A 1-second timeout against a 5-second sleep: finishing in under 4 seconds shows the
            // command was cut short rather than run to completion.
            context.Timeout = 1;

            var started = DateTime.UtcNow;
            Assert.ThrowsAny<Exception>(() => context.ExecuteNonQuery("Sleep", new GenericDbParameter { Name = "@Seconds", DbType = DbType.Double, Value = 5.0 }));
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(4));
        }
    }
}
