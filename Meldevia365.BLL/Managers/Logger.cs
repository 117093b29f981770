/*
 * Writes INFO and ERROR lines to the console, stamped with local time. An exception adds its type
 * name and message, without its stack trace or inner exceptions. The one-argument Error passes
 * null and so gives the plain form.
 */
using System;

namespace Meldevia365.BLL.Managers
{
    public interface ILogger
    {
        void Info(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public class Logger : ILogger
    {
        public void Info(string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO {message}");
        }

        public void Error(string message)
        {
            Error(message, null);
        }

        public void Error(string message, Exception exception)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ERROR {message}{(exception == null ? "" : " " + exception.GetType().Name + ": " + exception.Message)}");
        }
    }
}
