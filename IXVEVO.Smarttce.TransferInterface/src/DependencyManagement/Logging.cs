/*
 * Picks a logger backend at type initialization: it scans the assemblies already loaded for
 * log4net's LogManager and ILog types by full name. When LogManager is found, each GetLogger call
 * creates a log4net logger by reflection and wraps it in the internal wrapper type. Otherwise it
 * falls back to the built-in log manager keyed by class name. Assemblies loaded after the scan are
 * not considered.
 */
using System;
using System.Linq;
using System.Reflection;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement
{
    internal class Logging
    {
        private readonly static Type _log4netManager;
        private readonly static Type _log4netILogInterface;

        private readonly static Type _log4netWrapper;

        static Logging()
        {
            // Takes the first match in GetAssemblies order, so with several log4net copies loaded
            // the earliest listed one wins.
            _log4netManager = AppDomain.CurrentDomain.GetAssemblies()
                                       .SelectMany((Assembly assembly) => LoadableTypes(assembly),
                                                   (Assembly assembly, Type type) => new {assembly, type})
                                       .Where((b) => b.type.FullName == "log4net.LogManager")
                                       .Select((b) => b.type)
                                       .FirstOrDefault();

            _log4netILogInterface = AppDomain.CurrentDomain.GetAssemblies()
                                             .SelectMany((Assembly assembly) => LoadableTypes(assembly),
                                                         (Assembly assembly, Type type) => new {assembly, type})
                                             .Where((b) => b.type.FullName == "log4net.ILog")
                                             .Select((b) => b.type)
                                             .FirstOrDefault();

            // A namespace-qualified name without an assembly part is looked up in the calling
            // assembly and the core library, and yields null if not found there.
            _log4netWrapper = Type.GetType("IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl.Log4NetWrapper");
        }

        /// <summary>
        /// The types of an assembly that load; one with a missing dependency gives the rest.
        /// </summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that failed to load appear as null entries in ex.Types and are dropped, so
                // the remaining types can still be searched.
                return ex.Types.Where(type => type != null).ToArray();
            }
        }

        public static ILog GetLogger(Type forClass)
        {
            if (_log4netManager != null)
            {
                // Selects the GetLogger overload that takes a Type, and invokes it as a static
                // method with a null target.
                MethodInfo method = _log4netManager.GetMethod("GetLogger", new[] {typeof (Type)});
                object log4NetLogObject = method.Invoke(null, new object[] { forClass });
                // The wrapper is built through its constructor that takes the log4net ILog type,
                // passing the logger object created above.
                ConstructorInfo constructor = _log4netWrapper.GetConstructor(new[] { _log4netILogInterface });

                return (ILog) constructor.Invoke(new[] {log4NetLogObject});
            }
            else
            {
                // Without log4net, loggers are keyed by the class's full name, for example
                // "Namespace.ClassName".
                return Impl.LogManager.GetLogger(forClass.FullName);
            }
        }
    }
}
