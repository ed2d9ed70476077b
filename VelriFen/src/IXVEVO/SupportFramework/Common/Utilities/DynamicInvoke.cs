using System;
using System.IO;
using System.Reflection;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Calls a member of a type in an assembly that is loaded at run time, so the caller does not
    /// depend on that assembly at build time.
    /// </summary>
    public static class DynamicInvoke
    {
        /// <summary>
        /// Loads the assembly from a file when assemblyNameOrPath names an existing file, otherwise
        /// by name, then calls the static method, or reads the static property, called memberName.
        /// Returns null when the assembly, type or member is absent or the call throws. The callers
        /// call static members only and take null for a failure.
        /// </summary>
        public static object Invoke(string assemblyNameOrPath, string typeName, string memberName, object[] args = null,
            object[] constructorArgs = null, bool isStatic = true, bool throwOnError = false)
        {
            try
            {
                Assembly assembly = File.Exists(assemblyNameOrPath) ? Assembly.LoadFrom(assemblyNameOrPath) : Assembly.Load(assemblyNameOrPath);
                Type type = assembly.GetType(typeName, true);
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                args = args ?? new object[0];

                foreach (MethodInfo method in type.GetMethods(flags))
                {
                    if (method.Name == memberName && method.GetParameters().Length == args.Length)
                    {
                        return method.Invoke(null, args);
                    }
                }
                PropertyInfo property = type.GetProperty(memberName, flags);
                if (property != null)
                {
                    return property.GetValue(null, null);
                }
                throw new MissingMemberException(typeName, memberName);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("DynamicInvoke " + typeName + "." + memberName + ": " + ex.Message);
                }
                return null;
            }
        }
    }
}
