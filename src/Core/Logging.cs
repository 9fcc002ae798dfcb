using System;

namespace Docker.Core.Logging
{
    public interface ILogger
    {
        void Info(string message);
        void Error(string message);
    }

    /// <summary>
    /// Writes one line per call, with time, level and the owning type's name, to standard error.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly string _name;

        public Logger(Type type)
        {
            _name = type.Name;
        }

        public void Info(string message)
        {
            Write("info", message);
        }

        public void Error(string message)
        {
            Write("error", message);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {_name}: {message}");
        }
    }
}
