/*
 * Logs each call of a decorated method as one timestamped text line through LogHandler. Init
 * stores the method and its arguments, and OnEntry, OnExit and OnException then read them to build
 * a LogEntry whose ToString formats the line. Init must therefore run before the other hooks on
 * each instance.
 */
using MethodDecorator.Fody.Interfaces;
using System;
using System.Reflection;

namespace Manager.LogHandlers
{
    public class LogAspect : Attribute, IMethodDecorator
    {
        /// <summary>
        /// Set only by Init; GetQualifiedMethodName reads it, so calling any other hook first fails
        /// on null.
        /// </summary>
        private MethodBase _method;
        private object[] _arguments;

        public void OnEntry()
        {
            var logEntry = new LogEntry(DateTime.Now, GetQualifiedMethodName(), "Enter", _arguments);
            LogHandler.Log(logEntry.ToString());
        }

        public void OnExit()
        {
            var logEntry = new LogEntry(DateTime.Now, GetQualifiedMethodName(), "Exit", _arguments);
            LogHandler.Log(logEntry.ToString());
        }

        public void OnException(Exception ex)
        {
            // Logs the exception message in place of the arguments, so an exception line never
            // shows what the method was called with.
            var logEntry = new LogEntry(DateTime.Now, GetQualifiedMethodName(), "Exception", new object[] { ex.Message });
            LogHandler.Log(logEntry.ToString());
        }

        public void Init(object instance, MethodBase method, object[] args)
        {
            _method = method;
            _arguments = args;
            var logEntry = new LogEntry(DateTime.Now, GetQualifiedMethodName(), "Init", args);
            LogHandler.Log(logEntry.ToString());
        }

        private string GetQualifiedMethodName()
        {
            // Example: method Run declared on type Manager.Jobs.Worker gives
            // Manager.Jobs.Worker.Run; with no declaring type it gives just Run.
            string declaringTypeName = _method.DeclaringType != null ? _method.DeclaringType.FullName + "." : string.Empty;

            return declaringTypeName + _method.Name;
        }

        private class LogEntry
        {
            public DateTime Timestamp { get; set; }

            public string MethodName { get; set; }

            public string Type { get; set; }

            public object[] Parameters { get; set; }

            public LogEntry(DateTime timestamp, string methodName, string type, object[] parameters)
            {
                Timestamp = timestamp;
                MethodName = methodName;
                Type = type;
                Parameters = parameters;
            }

            public override string ToString()
            {
                // Null and empty arrays both print No parameters; otherwise string.Join writes
                // each element's ToString and writes null elements as empty text.
                string paramsString = Parameters != null && Parameters.Length > 0
                    ? string.Join(", ", Parameters)
                    : "No parameters";

                return $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] {Type}: {MethodName} | Params: {paramsString}";
            }
        }
    }
}
