using System.Data;

namespace Privobex.Data
{
    /// <summary>
    /// A stored procedure parameter that does not depend on a database provider.
    /// </summary>
    public sealed class GenericDbParameter
    {
        public string Name { get; set; }
        public DbType DbType { get; set; }
        public int Size { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        /// <summary>
        /// For output parameters, holds the value returned by the procedure after it runs.
        /// </summary>
        public object Value { get; set; }
    }
}
