/*
 * Wraps the example's PostgreSQL stored functions as static methods. Each method builds
 * GenericDbParameters with the Text and Int helpers, runs the function through a new
 * PostgresDatabaseContext, and maps the DataRows it gets back to the row types in Tables.
 * Functions with one result set go through Rows, which reads only the first table; GetNotesAndTags
 * reads two tables by position. Global passes GetStoredProcs, GetApiKeys, GetApiKey, LogApiRequest
 * and the Outputs and Tables types to ApiKeySecuredHandler.Initialize, so API method listing, key
 * lookup and access logging all run through this class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Postgres;
using Privobex.Web.Handlers.Api;

namespace Privobex.Example
{
    /// <summary>
    /// The example's database class: one static method per stored function of schema.sql, named
    /// like it, with parameters named like the function's. The API exposes those listed in
    /// "StoredProcs".
    /// </summary>
    public static class ExampleDb
    {
        /// <summary>
        /// Results of functions that return several result sets.
        /// </summary>
        public static class Outputs
        {
            /// <summary>
            /// Holds one list per result set of GetNotesAndTags, in the order the function returns
            /// them: notes first, then tags.
            /// </summary>
            public sealed class NotesAndTags
            {
                public IList<Tables.Note> Notes { get; set; }
                public IList<Tables.Tag> Tags { get; set; }
            }
        }

        /// <summary>
        /// Row types.
        /// </summary>
        public static class Tables
        {
            public sealed class Note
            {
                public int Note_Id { get; set; }
                public string Note_Text { get; set; }
                /// <summary>
                /// The database holds this as text. AddNote writes it with ToString, and ToNote
                /// reads it back through YNIndicator.TryParse.
                /// </summary>
                public YNIndicator Pinned_Indicator { get; set; }
                public string Created_By { get; set; }
            }
            public sealed class Tag
            {
                public int Note_Id { get; set; }
                public string Tag_Name { get; set; }
            }
            /// <summary>
            /// ApiKey_Configuration carries the key's settings as text. The tests fill the matching
            /// property with XML in the persisted-object format that Persistence reads.
            /// </summary>
            public sealed class ApiKey : IApiKeyData
            {
                public string ApiKey_Text { get; set; }
                public string ApiKey_Configuration { get; set; }
            }
        }

        public static void AddNote(string Note_Text, YNIndicator Pinned_Indicator)
        {
            // Pinned_Indicator is sent as its text form, the same form that ToNote parses when it
            // reads the row back.
            new PostgresDatabaseContext().ExecuteNonQuery("AddNote", Text("@Note_Text", Note_Text), Text("@Pinned_Indicator", Pinned_Indicator.ToString()));
        }
        public static Tables.Note GetNote(int Note_Id)
        {
            // FirstOrDefault returns null when no row has the given id.
            return Rows("GetNote", Int("@Note_Id", Note_Id)).Select(ToNote).FirstOrDefault();
        }
        public static IList<Tables.Note> GetNotes(YNIndicator? Pinned_Indicator = null)
        {
            // A null Pinned_Indicator goes to the function as a null parameter value, not as a
            // string.
            return Rows("GetNotes", Text("@Pinned_Indicator", Pinned_Indicator?.ToString())).Select(ToNote).ToList();
        }
        public static Outputs.NotesAndTags GetNotesAndTags()
        {
            // Result sets are read by position. Table 0 becomes notes through ToNote and table 1
            // becomes tags, so a result with fewer than two tables makes tables[1] throw.
            var tables = new PostgresDatabaseContext().ExecuteDataSet("GetNotesAndTags").Tables;
            return new Outputs.NotesAndTags
            {
                Notes = tables[0].Rows.Cast<DataRow>().Select(ToNote).ToList(),
                Tags = tables[1].Rows.Cast<DataRow>().Select(r => new Tables.Tag { Note_Id = (int)r["Note_Id"], Tag_Name = (string)r["Tag_Name"] }).ToList()
            };
        }
        /// <summary>
        /// Returns the function's output parameter Note_Count.
        /// </summary>
        public static int? CountNotes(YNIndicator? Pinned_Indicator = null, int? Note_Count = null)
        {
            // The output parameter starts with the caller's Note_Count as its value. After the
            // call, count.Value holds whatever the context writes back.
            var count = new GenericDbParameter { Name = "@Note_Count", DbType = DbType.Int32, Direction = ParameterDirection.Output, Value = Note_Count };
            new PostgresDatabaseContext().ExecuteNonQuery("CountNotes", Text("@Pinned_Indicator", Pinned_Indicator?.ToString()), count);
            // The as cast gives null when the returned value is not a boxed int, for example
            // DBNull.
            return count.Value as int?;
        }

        public static IEnumerable<StoredProcInfo> GetStoredProcs()
        {
            // StoredProc_Name and Internal_Indicator are cast directly and so must be present. The
            // CSV and text columns are read with as, so a DBNull in any of them becomes null.
            return Rows("GetStoredProcs").Select(r => new StoredProcInfo
            {
                StoredProc_Name = (string)r["StoredProc_Name"],
                Internal_Indicator = YNIndicator.TryParse((string)r["Internal_Indicator"]).Value,
                ReturnType_Name = r["ReturnType_Name"] as string,
                DataTableNames_Csv = r["DataTableNames_Csv"] as string,
                OutputPropertyNames_Csv = r["OutputPropertyNames_Csv"] as string,
                Description_Text = r["Description_Text"] as string,
                Remarks_Text = r["Remarks_Text"] as string
            }).ToList();
        }
        public static IEnumerable<IApiKeyData> GetApiKeys() => Rows("GetApiKeys").Select(ToApiKey).ToList();
        /// <summary>
        /// Returns null when no key row matches ApiKey_Text.
        /// </summary>
        public static IApiKeyData GetApiKey(string ApiKey_Text) => Rows("GetApiKey", Text("@ApiKey_Text", ApiKey_Text)).Select(ToApiKey).FirstOrDefault();
        public static Task LogApiRequest(LogRequestInput entry)
        {
            // The task is returned, not awaited, so the caller decides when logging completes. The
            // body parameters may be null, which is the case when a key's settings keep bodies out
            // of the log.
            return new PostgresDatabaseContext().ExecuteNonQueryAsync("LogApiRequest",
                Text("@ApiKey_Text", entry.ApiKey),
                new GenericDbParameter { Name = "@Request_Date", DbType = DbType.DateTimeOffset, Value = entry.RequestDate },
                Text("@Request_Url", entry.RequestUrl),
                Text("@Request_Method", entry.RequestMethod),
                Text("@Request_IpAddress", entry.RequestIpAddress),
                Int("@Response_Code", entry.ResponseStatusCode),
                new GenericDbParameter { Name = "@Request_Bytes", DbType = DbType.Binary, Value = entry.RequestBody },
                new GenericDbParameter { Name = "@Response_Bytes", DbType = DbType.Binary, Value = entry.ResponseBody });
        }

        /// <summary>
        /// Text and Int wrap a name and a value in a GenericDbParameter with the matching DbType.
        /// Text passes null values through unchanged.
        /// </summary>
        private static GenericDbParameter Text(string name, string value) => new GenericDbParameter { Name = name, DbType = DbType.String, Value = value };
        private static GenericDbParameter Int(string name, int value) => new GenericDbParameter { Name = name, DbType = DbType.Int32, Value = value };
        private static IEnumerable<DataRow> Rows(string function, params GenericDbParameter[] parameters)
        {
            // Only Tables[0] is read; any further result sets the function returns are ignored.
            return new PostgresDatabaseContext().ExecuteDataSet(function, parameters).Tables[0].Rows.Cast<DataRow>();
        }
        /// <summary>
        /// Created_By is read with as, so a DBNull becomes null. The other columns are cast
        /// directly and throw on DBNull.
        /// </summary>
        private static Tables.Note ToNote(DataRow row) => new Tables.Note
        {
            Note_Id = (int)row["Note_Id"],
            Note_Text = (string)row["Note_Text"],
            Pinned_Indicator = YNIndicator.TryParse((string)row["Pinned_Indicator"]).Value,
            Created_By = row["Created_By"] as string
        };
        private static Tables.ApiKey ToApiKey(DataRow row) => new Tables.ApiKey { ApiKey_Text = (string)row["ApiKey_Text"], ApiKey_Configuration = (string)row["ApiKey_Configuration"] };
    }
}
