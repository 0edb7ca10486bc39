using System;
using System.Linq;
using System.Reflection;

namespace Privobex.Web
{
    /// <summary>
    /// Builds the addresses under which DynamicDelegateHandler runs a method:
    /// /0x44/{assembly}/{type}/{method}, each segment escaped, a generic type written as
    /// Type:Arg1:Arg2.
    /// </summary>
    public static class Ajax
    {
        public static string GetUrl(Delegate method)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));
            if (!IsActuallyStaticMethod(method.Method))
                throw new ArgumentException("The delegate's target has instance state, which a new instance would not have; use a static method.", nameof(method));

            var type = method.Method.DeclaringType;
            var typeName = type.IsGenericType
                ? string.Join(":", new[] { type.GetGenericTypeDefinition() }.Concat(type.GetGenericArguments()).Select(t => t.FullName))
                : type.FullName;

            return "/0x44/" + Uri.EscapeDataString(type.Assembly.GetName().Name) + "/" + Uri.EscapeDataString(typeName) + "/" + Uri.EscapeDataString(method.Method.Name);
        }

        /// <summary>
        /// True for a static method, and for an instance method of a type without instance fields,
        /// which a new instance runs the same.
        /// </summary>
        public static bool IsActuallyStaticMethod(MethodInfo method)
        {
            if (method.IsStatic)
                return true;

            for (var type = method.DeclaringType; type != null; type = type.BaseType)
            {
                if (type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Length > 0)
                    return false;
            }

            return true;
        }
    }
}
