using System.Text;
using System.Threading.Tasks;

namespace Privobex
{
    /// <summary>
    /// Values shared by the Privobex libraries.
    /// </summary>
    public static class PrivobexLib
    {
        /// <summary>
        /// UTF-8 without a byte-order mark, so written bodies start with their first character.
        /// </summary>
        public static readonly Encoding UTF8Encoding = new UTF8Encoding(false);

        /// <summary>
        /// A task that has already completed.
        /// </summary>
        public static readonly Task NullTask = Task.CompletedTask;

        /// <summary>
        /// Name of the application, as shown in messages to the people who run it.
        /// </summary>
        public static string ApplicationName { get; set; } = "Privobex";
    }
}
