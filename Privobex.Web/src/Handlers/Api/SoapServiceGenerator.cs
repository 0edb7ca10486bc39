/*
 * Emits a web service class at runtime, once per process, with one web method per entry in
 * ApiMethodInfo.Methods. It also supplies the public static helpers that the emitted code calls.
 * Each generated method takes the API key followed by the parameters' SOAP types. It checks the
 * key, copies every argument into a dictionary keyed by parameter name, and forwards the
 * dictionary to InvokeMethod. Row and table results are turned into a DataTable and set results
 * into a DataSet. Out-parameter results are unboxed to the CLR return type, and void results are
 * dropped. The built type is cached in a static field under a lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Web.Services;
using Privobex.Data;

namespace Privobex.Web.Handlers.Api
{
    /// <summary>
    /// Provides methods to generate the SOAP services from stored procedures.
    /// </summary>
    public static class SoapServiceGenerator
    {
        /// <summary>
        /// Guards soapServiceType so that concurrent first calls build the assembly only once.
        /// </summary>
        private static readonly object lockObject = new object();
        private static Type soapServiceType = null;

        /// <summary>
        /// This method, InvokeMethod, BuildDataTable and BuildDataSet are found by name through
        /// Type.GetMethod, which sees only public members, so renaming them or narrowing their
        /// visibility breaks method generation.
        /// </summary>
        public static void ValidateApiKey(string apiKey)
        {
            ApiKeySecuredHandler.ValidateKey(apiKey);
        }
        public static object InvokeMethod(string methodName, IReadOnlyDictionary<string, object> args)
        {
            // Generated methods pass their own names, which were taken from this same map when
            // they were built.
            return ApiMethodInfo.Methods[methodName].Invoke(args);
        }
        /// <summary>
        /// Produces one DataTable per public property of the result, inside a DataSet named after
        /// the result's type.
        /// </summary>
        public static DataSet BuildDataSet(object data)
        {
            var ds = new DataSet(data.GetType().Name);
            foreach (var p in data.GetType().GetProperties())
                ds.Tables.Add(BuildDataTable(p.GetValue(data)));
            return ds;
        }
        /// <summary>
        /// An enumerable yields one row per item, with columns taken from the element type of its
        /// first IEnumerable&lt;T&gt; interface, and an empty sequence gives columns but no rows.
        /// Any other object gives a single-row table. In both cases null property values are stored
        /// as DBNull.Value.
        /// </summary>
        public static DataTable BuildDataTable(object data)
        {
            if (data is IEnumerable)
            {
                var entryType = data.GetType().GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
                var properties = entryType.GetProperties();
                var table = CreateDataTable(entryType);
                foreach (var e in (IEnumerable)data)
                {
                    var row = table.NewRow();
                    foreach (var p in properties)
                        row[p.Name] = p.GetValue(e) ?? DBNull.Value;
                    table.Rows.Add(row);
                }
                return table;
            }
            else
            {
                var table = CreateDataTable(data.GetType());
                var row = table.NewRow();
                foreach (var p in data.GetType().GetProperties())
                    row[p.Name] = p.GetValue(data) ?? DBNull.Value;
                table.Rows.Add(row);
                return table;
            }
        }
        /// <summary>
        /// DataColumn doesn't accept Nullable&lt;T&gt;, so nullable types are unwrapped, and
        /// YNIndicator columns, plain or nullable, are typed as string.
        /// </summary>
        private static DataTable CreateDataTable(Type rowType)
        {
            var table = new DataTable(rowType.Name);
            foreach (var p in rowType.GetProperties())
            {
                var type = p.PropertyType;
                if (type == typeof(YNIndicator) || type == typeof(YNIndicator?))
                    type = typeof(string);
                table.Columns.Add(p.Name, Nullable.GetUnderlyingType(type) ?? type);
            }
            return table;
        }

        /// <summary>
        /// The first call's rootNamespace names the assembly and the type. Later calls get the
        /// cached type whatever namespace they pass.
        /// </summary>
        internal static Type GetWebServiceType(string rootNamespace)
        {
            lock (lockObject)
            {
                if (soapServiceType == null)
                    soapServiceType = BuildServiceAssembly(rootNamespace);
                return soapServiceType;
            }
        }

        private static Type BuildServiceAssembly(string rootNamespace)
        {
            // Run keeps the assembly in memory only. A rootNamespace of "Root" gives the type
            // Root.Web.Soap.Generated.ApiService.
            var serviceAssembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(rootNamespace + ".Web.Soap.Generated"), AssemblyBuilderAccess.Run);
            var serviceModule = serviceAssembly.DefineDynamicModule(rootNamespace + ".Web.Soap.Generated");
            var svc = serviceModule.DefineType(rootNamespace + ".Web.Soap.Generated.ApiService", TypeAttributes.Public | TypeAttributes.Sealed, typeof(WebService));
            // Sets the service's XML namespace through the Namespace property and declares
            // conformance to WS-I Basic Profile 1.1.
            svc.SetCustomAttribute(new CustomAttributeBuilder(typeof(WebServiceAttribute).GetConstructor(Type.EmptyTypes), new object[0], new PropertyInfo[] { typeof(WebServiceAttribute).GetProperty("Namespace") }, new object[] { "http://soap-api.example/" }));
            svc.SetCustomAttribute(new CustomAttributeBuilder(typeof(WebServiceBindingAttribute).GetConstructor(Type.EmptyTypes), new object[0], new PropertyInfo[] { typeof(WebServiceBindingAttribute).GetProperty("ConformsTo") }, new object[] { WsiProfiles.BasicProfile1_1 }));

            foreach (var proc in ApiMethodInfo.Methods.Values)
                BuildServiceMethod(proc, svc);

            // CreateType completes the type, so every method must be defined before this call.
            return svc.CreateType();
        }
        /// <summary>
        /// For an API method with parameters a and b, the emitted body is equivalent to:
        /// ValidateApiKey(API_Key); var d = new Dictionary&lt;string, object&gt;(); d.Add("a", a);
        /// d.Add("b", b); return the converted InvokeMethod(name, d).
        /// </summary>
        private static void BuildServiceMethod(ApiMethodInfo proc, TypeBuilder svc)
        {
            var returnType = AH.Switch<ApiMethodReturnType, Type>(proc.ReturnType)
                .Case(ApiMethodReturnType.Void, typeof(void))
                .Case(ApiMethodReturnType.Row, typeof(DataTable))
                .Case(ApiMethodReturnType.Table, typeof(DataTable))
                .Case(ApiMethodReturnType.Set, typeof(DataSet))
                .Case(ApiMethodReturnType.OutParameter, proc.Method.ReturnType)
                .End();

            var method = svc.DefineMethod(proc.Name, MethodAttributes.Public, returnType, new Type[] { typeof(string) }.Concat(proc.Parameters.Select(p => p.SoapType)).ToArray());
            method.SetCustomAttribute(new CustomAttributeBuilder(typeof(WebMethodAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
            var il = method.GetILGenerator();
            // The key is checked first, before any argument is copied or the API method runs.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, typeof(SoapServiceGenerator).GetMethod("ValidateApiKey"));
            var args = il.DeclareLocal(typeof(Dictionary<string, object>));
            il.Emit(OpCodes.Newobj, typeof(Dictionary<string, object>).GetConstructor(Type.EmptyTypes));
            StoreLocal(il, args);
            method.DefineParameter(1, ParameterAttributes.None, "API_Key");
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                // Argument 0 of an instance method is this, so the key is argument 1 and parameter
                // i is argument i + 2. DefineParameter uses the same positions, and param.Position
                // feeds LoadArg.
                var param = method.DefineParameter(i + 2, ParameterAttributes.None, proc.Parameters[i].Name);
                LoadLocal(il, args);
                il.Emit(OpCodes.Ldstr, proc.Parameters[i].Name);
                LoadArg(il, param.Position);
                // Value types are boxed because the dictionary stores object.
                if (proc.Parameters[i].SoapType.IsValueType)
                    il.Emit(OpCodes.Box, proc.Parameters[i].SoapType);
                il.Emit(OpCodes.Call, typeof(Dictionary<string, object>).GetMethod("Add"));
            }
            il.Emit(OpCodes.Ldstr, method.Name);
            LoadLocal(il, args);
            il.Emit(OpCodes.Call, typeof(SoapServiceGenerator).GetMethod("InvokeMethod"));
            // A void method pops the result off the stack. For an OutParameter method, Unbox_Any
            // unboxes a value type and acts as a cast for a reference type.
            if (returnType == typeof(DataTable))
                il.Emit(OpCodes.Call, typeof(SoapServiceGenerator).GetMethod("BuildDataTable"));
            else if (returnType == typeof(DataSet))
                il.Emit(OpCodes.Call, typeof(SoapServiceGenerator).GetMethod("BuildDataSet"));
            else if (returnType == typeof(void))
                il.Emit(OpCodes.Pop);
            else
                il.Emit(OpCodes.Unbox_Any, returnType);
            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Emits the shortest form: Ldarg_0 to Ldarg_3, Ldarg_S up to 255, Ldarg beyond that.
        /// Indexes outside 0 to 65535 throw. Two API parameters are loaded with Ldarg_2 and
        /// Ldarg_3.
        /// </summary>
        private static void LoadArg(ILGenerator il, int index)
        {
            if (index < 0 || index > ushort.MaxValue)
                throw new ArgumentOutOfRangeException();

            switch (index)
            {
                case 0:
                    il.Emit(OpCodes.Ldarg_0);
                    break;
                case 1:
                    il.Emit(OpCodes.Ldarg_1);
                    break;
                case 2:
                    il.Emit(OpCodes.Ldarg_2);
                    break;
                case 3:
                    il.Emit(OpCodes.Ldarg_3);
                    break;
                default:
                    if (index <= byte.MaxValue)
                        il.Emit(OpCodes.Ldarg_S, (byte)index);
                    else
                        il.Emit(OpCodes.Ldarg, (ushort)index);
                    break;
            }
        }
        private static void LoadConst(ILGenerator il, int value)
        {
            il.EmitLoadInt32(value);
        }
        /// <summary>
        /// The generated methods declare one local, index 0, so they load it with Ldloc_0. Higher
        /// indexes follow the same ladder as LoadArg.
        /// </summary>
        private static void LoadLocal(ILGenerator il, LocalBuilder local)
        {
            switch (local.LocalIndex)
            {
                case 0:
                    il.Emit(OpCodes.Ldloc_0);
                    break;
                case 1:
                    il.Emit(OpCodes.Ldloc_1);
                    break;
                case 2:
                    il.Emit(OpCodes.Ldloc_2);
                    break;
                case 3:
                    il.Emit(OpCodes.Ldloc_3);
                    break;
                default:
                    if (local.LocalIndex <= byte.MaxValue)
                        il.Emit(OpCodes.Ldloc_S, (byte)local.LocalIndex);
                    else
                        il.Emit(OpCodes.Ldloc, (ushort)local.LocalIndex);
                    break;
            }
        }
        /// <summary>
        /// Store counterpart of LoadLocal, with the same choice of encoding.
        /// </summary>
        private static void StoreLocal(ILGenerator il, LocalBuilder local)
        {
            switch (local.LocalIndex)
            {
                case 0:
                    il.Emit(OpCodes.Stloc_0);
                    break;
                case 1:
                    il.Emit(OpCodes.Stloc_1);
                    break;
                case 2:
                    il.Emit(OpCodes.Stloc_2);
                    break;
                case 3:
                    il.Emit(OpCodes.Stloc_3);
                    break;
                default:
                    if (local.LocalIndex <= byte.MaxValue)
                        il.Emit(OpCodes.Stloc_S, (byte)local.LocalIndex);
                    else
                        il.Emit(OpCodes.Stloc, (ushort)local.LocalIndex);
                    break;
            }
        }
    }
}
