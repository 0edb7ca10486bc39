/*
 * Describes the stored-procedure methods exposed by the native API and invokes them by reflection.
 * Initialize supplies the outputs type, whose enclosing class holds the public static data
 * methods, a tables type used to classify row returns, and the stored-procedure catalogue. Both
 * lookup tables are built lazily on first access to Methods, so Initialize must run before then.
 * Each catalogue entry not flagged internal is bound to the method of the same name, and its
 * parameters are described by ApiMethodParameterInfo, which also supplies the type shown to SOAP
 * clients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensions;

namespace Privobex.Web.Handlers.Api
{
    internal sealed class ApiMethodInfo
    {
        /// <summary>
        /// Lazy, so the reflection scan and the catalogue query each happen once, on first use;
        /// building allMethods forces allDbMethods through the constructor.
        /// </summary>
        private static Lazy<ReadOnlyDictionary<string, ApiMethodInfo>> allMethods = new Lazy<ReadOnlyDictionary<string, ApiMethodInfo>>(GetApiMethods);
        private static Lazy<ReadOnlyDictionary<string, MethodInfo>> allDbMethods = new Lazy<ReadOnlyDictionary<string, MethodInfo>>(GetDbMethods);

        private static Type dbOutputsType;
        private static Type tablesType;
        private static Func<IEnumerable<StoredProcInfo>> getStoredProcInfo;

        /// <summary>
        /// Throws from the dictionary lookup when the catalogue names a procedure with no matching
        /// method. Output names come from a comma list with empty entries dropped and no trimming,
        /// matched case-insensitively. For example, "Total,,Count" marks Total and Count, while "
        /// Count" would not match.
        /// </summary>
        private ApiMethodInfo(StoredProcInfo info)
        {
            this.Description = info.Description_Text;
            this.Remarks = info.Remarks_Text;
            this.Method = allDbMethods.Value[info.StoredProc_Name];
            string[] outParams = info.OutputPropertyNames_Csv?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            this.Parameters = Array.AsReadOnly(
                this.Method.GetParameters()
                .Select(
                    p => new ApiMethodParameterInfo(p, outParams?.Contains(p.Name, StringComparer.OrdinalIgnoreCase) == true)
                ).ToArray()
            );
        }

        public static ReadOnlyDictionary<string, ApiMethodInfo> Methods => allMethods.Value;
        public string Name => this.Method.Name;
        public string Description { get; }
        public string Remarks { get; }
        public MethodInfo Method { get; }
        /// <summary>
        /// The checks run in order and the first match wins: void, a return type declared as
        /// IList&lt;T&gt; (a List&lt;T&gt; return does not match), a type nested in the outputs
        /// type, and a type nested in the tables type. Anything else is treated as an out-parameter
        /// result.
        /// </summary>
        public ApiMethodReturnType ReturnType
        {
            get
            {
                var type = this.Method.ReturnType;
                if (type == typeof(void))
                    return ApiMethodReturnType.Void;

                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))
                    return ApiMethodReturnType.Table;

                if (type.IsNested && type.DeclaringType == dbOutputsType)
                    return ApiMethodReturnType.Set;

                if (type.IsNested && type.DeclaringType == tablesType)
                    return ApiMethodReturnType.Row;

                return ApiMethodReturnType.OutParameter;
            }
        }
        public ReadOnlyCollection<ApiMethodParameterInfo> Parameters { get; }

        /// <summary>
        /// The null target means only static methods are invoked. The reflection wrapper is
        /// unwrapped so callers see the data method's own exception.
        /// </summary>
        public object Invoke(IReadOnlyDictionary<string, object> args)
        {
            var mappedArgs = this.MapArguments(args);
            try
            {
                return this.Method.Invoke(null, mappedArgs);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// A later call does not rebuild tables already loaded by the lazy fields.
        /// </summary>
        internal static void Initialize(Type dbOutputsType, Type tablesType, Func<IEnumerable<StoredProcInfo>> getStoredProcInfo)
        {
            ApiMethodInfo.dbOutputsType = dbOutputsType;
            ApiMethodInfo.tablesType = tablesType;
            ApiMethodInfo.getStoredProcInfo = getStoredProcInfo;
        }

        /// <summary>
        /// Collects the public static methods of the class enclosing dbOutputsType, skipping
        /// obsolete ones. Overloads share a name, so only the first in GetMethods order is kept,
        /// under a case-insensitive key.
        /// </summary>
        private static ReadOnlyDictionary<string, MethodInfo> GetDbMethods() => new ReadOnlyDictionary<string, MethodInfo>(
            dbOutputsType.DeclaringType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.GetCustomAttribute<ObsoleteAttribute>() == null)
                .GroupBy(m => m.Name)
                .ToDictionary(m => m.Key, m => m.First(), StringComparer.OrdinalIgnoreCase)
        );
        /// <summary>
        /// Keys are the bound method names, not the catalogue spelling, compared
        /// case-insensitively. Two entries resolving to the same method make ToDictionary throw.
        /// </summary>
        private static ReadOnlyDictionary<string, ApiMethodInfo> GetApiMethods() => new ReadOnlyDictionary<string, ApiMethodInfo>(
            getStoredProcInfo()
                .Where(s => !s.Internal_Indicator)
                .Select(s => new ApiMethodInfo(s))
                .ToDictionary(m => m.Name, StringComparer.OrdinalIgnoreCase)
        );

        /// <summary>
        /// Builds the positional argument array in parameter order. Names are looked up with the
        /// supplied dictionary's own comparer, and an absent argument takes the parameter's
        /// declared default or null.
        /// </summary>
        private object[] MapArguments(IReadOnlyDictionary<string, object> args)
        {
            var methodParameters = this.Method.GetParameters();
            var mappedArgs = new object[methodParameters.Length];
            for (int i = 0; i < methodParameters.Length; i++)
            {
                var methodParam = methodParameters[i];
                if (!args.TryGetValue(methodParam.Name, out object apiArg))
                {
                    if (methodParam.HasDefaultValue)
                        apiArg = methodParam.DefaultValue;
                    else
                        apiArg = null;
                }
                // SOAP passes YNIndicator values as strings (see SoapType).
                if (apiArg is string text && (Nullable.GetUnderlyingType(methodParam.ParameterType) ?? methodParam.ParameterType) == typeof(YNIndicator))
                    apiArg = YNIndicator.TryParse(text) ?? throw new ArgumentException("Value for \"" + methodParam.Name + "\" must be Y or N.");

                mappedArgs[i] = apiArg;
            }

            return mappedArgs;
        }
    }
    /// <summary>
    /// Snapshot of one parameter used to describe the API; DefaultValue stays null unless the
    /// parameter declares one.
    /// </summary>
    internal sealed class ApiMethodParameterInfo
    {
        public ApiMethodParameterInfo(ParameterInfo p, bool isOut = false)
        {
            this.Name = p.Name;
            this.Type = p.ParameterType;
            this.HasDefaultValue = p.HasDefaultValue;
            if (p.HasDefaultValue)
                this.DefaultValue = p.DefaultValue;
            this.IsOut = isOut;
        }
        public string Name { get; }
        public Type Type { get; }
        /// <summary>
        /// YNIndicator and YNIndicator? appear as string to SOAP clients; any other type is shown
        /// as declared.
        /// </summary>
        public Type SoapType => (Nullable.GetUnderlyingType(this.Type) ?? this.Type) == typeof(YNIndicator) ? typeof(string) : this.Type;
        public object DefaultValue { get; }
        public bool HasDefaultValue { get; }
        public bool IsOut { get; }
        /// <summary>
        /// Unwraps nullable types, so int? is named Int32.
        /// </summary>
        public string FriendlyTypeName => (Nullable.GetUnderlyingType(this.Type) ?? this.Type).Name;
    }
}
