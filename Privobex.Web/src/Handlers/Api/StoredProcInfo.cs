/*
 * Plain settable record for a stored procedure: its name, an internal YNIndicator flag, a
 * return-type name, the table and output-property names held as strings, and its description and
 * remarks.
 */
using Privobex.Data;

namespace Privobex.Web.Handlers.Api
{
    public sealed class StoredProcInfo
    {
        public string StoredProc_Name { get; set; }
        public YNIndicator Internal_Indicator { get; set; }
        public string ReturnType_Name { get; set; }
        public string DataTableNames_Csv { get; set; }
        public string OutputPropertyNames_Csv { get; set; }
        public string Description_Text { get; set; }
        public string Remarks_Text { get; set; }
    }
}
