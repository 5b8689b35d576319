// Stand-in for the csem framework's logger (an outside library that no registry serves): writes
// every entry to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace csem.Log
{
    public enum LogItemCategory { General, Database }

    public class Logger
    {
        private readonly string _name;

        public Logger(string name) { _name = name; }

        public void Debug(string message, string category = null) => Write("DEBUG", message, category);
        public void Info(string message) => Write("INFO", message, null);
        public void Info(string message, LogItemCategory category) => Write("INFO", message, category.ToString());
        public void Warning(string message) => Write("WARNING", message, null);
        public void Error(string message) => Write("ERROR", message, null);
        public void Error(string message, LogItemCategory category) => Write("ERROR", message, category.ToString());
        public void Error(Exception exception) => Write("ERROR", exception.ToString(), null);

        private void Write(string level, string message, string category)
        {
            Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{_name}]{(category == null ? "" : " (" + category + ")")} {message}");
        }
    }
}
