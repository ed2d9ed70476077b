/*
 * Stand-in for the controller framework of the SSF service (IXVEVO.SSF.Common), the host that
 * loads the controller plug-ins and is not part of this repository. It holds what the controllers
 * call: Controller<T> binds the request's parameter string into T and keeps each scan's progress
 * and result in a shared ICache<ScanResult> under the controller's key; InMemoryCache is a
 * thread-safe cache for a host; AppSettings are the host's appSettings (its .config file), where
 * an environment variable named like a setting wins; DebugLog is the framework's own (VelriFen).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;

namespace IXVEVO.SSF.Common
{
    public class DebugLog : IXVEVO.SupportFramework.Common.Utilities.DebugLog
    {
    }

    /// <summary>
    /// A parameter that may be left out of the parameter string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionalParameterAttribute : Attribute
    {
    }

    /// <summary>
    /// Parameters whose Force starts a scan even while one is in progress.
    /// </summary>
    public interface IForceable
    {
        bool Force { get; }
    }

    public interface ICache<T>
    {
        /// <summary>
        /// The value under key, or the default when there is none.
        /// </summary>
        T Get(string key);
        void Set(string key, T value);
    }

    public class InMemoryCache<T> : ICache<T>
    {
        private readonly ConcurrentDictionary<string, T> _values = new ConcurrentDictionary<string, T>();

        public T Get(string key)
        {
            T value;
            return _values.TryGetValue(key, out value) ? value : default(T);
        }

        public void Set(string key, T value)
        {
            _values[key] = value;
        }
    }

    /// <summary>
    /// The state of one scan: how far it got, when it started and last reported, and its result
    /// or error.
    /// </summary>
    public class ScanResult
    {
        public int Percent { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public object Result { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>
    /// The messages of the errors a scan can end in.
    /// </summary>
    public static class ErrorCodes
    {
        public const string AclmXmlExmpty = "ACLM_XML_EMPTY";
        public const string AclmParseError = "ACLM_PARSE_ERROR";
        public const string AclmUnknownError = "ACLM_UNKNOWN_ERROR";
        public const string DeviceDetectionError = "DEVICE_DETECTION_ERROR";
        /// <summary>
        /// Followed by the detection's error code.
        /// </summary>
        public const string DeviceDetectionErrorCode = "DEVICE_DETECTION_ERROR_CODE_";
    }

    public static class SsfConfigurationManager
    {
        public static NameValueCollection AppSettings
        {
            get
            {
                NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
                foreach (string name in settings.AllKeys)
                {
                    string value = Environment.GetEnvironmentVariable(name);
                    if (value != null)
                    {
                        settings[name] = value;
                    }
                }
                return settings;
            }
        }
    }

    /// <summary>
    /// A controller the host creates for a request. T is bound from the parameter string,
    /// "Name=value&amp;...", names in any case; properties without [OptionalParameter] are required.
    /// </summary>
    public abstract class Controller<T> where T : new()
    {
        private readonly ICache<ScanResult> _cache;

        protected Controller(string prodParams, ICache<ScanResult> cache, HttpListenerRequest request)
        {
            _cache = cache;
            Param = Bind(prodParams);
            MaxTimeBetweenResults = TimeSpan.FromMinutes(5);
        }

        public T Param { get; private set; }

        /// <summary>
        /// A scan that has not reported for longer than this counts as dead.
        /// </summary>
        public TimeSpan MaxTimeBetweenResults { get; protected set; }

        /// <summary>
        /// The cache key of this controller's scans: its type name and GetKey().
        /// </summary>
        public string Key
        {
            get { return GetType().Name + GetKey(); }
        }

        protected abstract string GetKey();

        public abstract void Run();

        /// <summary>
        /// The scan under Key has not finished and reported within MaxTimeBetweenResults.
        /// </summary>
        protected bool IsScanInProgress()
        {
            ScanResult scan = _cache.Get(Key);
            return scan != null && scan.Percent < 100 && DateTime.UtcNow - scan.LastUpdateTime <= MaxTimeBetweenResults;
        }

        protected void ResetResults(DateTime startTime, object result)
        {
            _cache.Set(Key, new ScanResult { Percent = 0, StartTime = startTime, LastUpdateTime = startTime, Result = result });
        }

        protected void SetResults(int percent, DateTime time, object result)
        {
            Store(percent, time, result, null);
        }

        protected void SetResults(int percent, DateTime time, Exception error)
        {
            Store(percent, time, null, error);
        }

        private void Store(int percent, DateTime time, object result, Exception error)
        {
            ScanResult scan = _cache.Get(Key);
            _cache.Set(Key, new ScanResult { Percent = percent, StartTime = scan == null ? time : scan.StartTime, LastUpdateTime = time, Result = result, Error = error });
        }

        private static T Bind(string prodParams)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (prodParams ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                values[Uri.UnescapeDataString(parts[0].Trim())] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
            }
            T param = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                string value;
                if (!values.TryGetValue(property.Name, out value))
                {
                    if (property.GetCustomAttributes(typeof(OptionalParameterAttribute), true).Length == 0)
                    {
                        throw new ArgumentException("Missing parameter " + property.Name);
                    }
                    continue;
                }
                try
                {
                    property.SetValue(param, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Invalid value for parameter " + property.Name + ": " + value, ex);
                }
            }
            return param;
        }
    }
}
