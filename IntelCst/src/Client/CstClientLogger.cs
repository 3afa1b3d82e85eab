/*
 * Adapts log4net to the Microsoft.Extensions.Logging ILogger interface and adds helpers that act
 * on the log4net root repository. Info, Debug and Error wrap a message and an optional value into
 * JSON and pass it to the framework's LogInformation, LogDebug and LogError extensions, which call
 * back into Log. Log checks IsEnabled and forwards to the matching log4net method.
 * ConfigureLogFile, SetAppLog and GetLogFileLocation act on the first RollingFileAppender attached
 * to the root logger, and ConfigLoggingLevel changes the root level that every logger shares.
 * CstClientLoggerProvider hands out one cached Logger per category name.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Intel.Cst.Client
{
    public class Logger : Microsoft.Extensions.Logging.ILogger
	{
		#region Fields
		private readonly log4net.ILog logger;
		#endregion

		#region Constructor
		public Logger()
		{
			// Frame 1 is the method that called this constructor, and the logger is named after
			// the short name of that method's declaring type.
			var stackFrame = new StackFrame(1);
			logger = log4net.LogManager.GetLogger(stackFrame.GetMethod().DeclaringType.Name);
            // This is a snapshot of the root level taken at construction; later ConfigLoggingLevel
            // calls do not update it.
            CurrentLoggingLevel = ((log4net.Repository.Hierarchy.Logger)logger.Logger).Hierarchy.Root.Level.ToString();
        }

		public Logger(string name)
		{
			logger = log4net.LogManager.GetLogger(name);
			CurrentLoggingLevel = ((log4net.Repository.Hierarchy.Logger)logger.Logger).Hierarchy.Root.Level.ToString();
		}
        #endregion

        public string CurrentLoggingLevel { get; private set; }

        /// <summary>
        /// Returns the path of the first rolling-file appender on the root logger, or an empty
        /// string if none is attached.
        /// </summary>
        public string GetLogFileLocation()
        {
            foreach (log4net.Appender.IAppender appender in ((Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders)
            {
                var temp = appender as log4net.Appender.RollingFileAppender;
                if (temp != null)
                {
                    return temp.File;
                }
            }
            return string.Empty;
        }

        public void ConfigureLogFile(string logFile)
        {
            foreach (log4net.Appender.IAppender appender in ((Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders)
            {
                var temp = appender as log4net.Appender.RollingFileAppender;
                if (temp != null)
                {
                    string ServiceName = "IntelContextService";
                    // Fallback directory, kept when the service's install location cannot be read.
                    string dir = @"C:\Temp\logs";
                    try
                    {
                        // Asks WMI for the named Windows service and uses the directory of its
                        // executable. For a quoted PathName of "D:\Svc\svc.exe", the quotes are
                        // stripped and the log directory becomes D:\Svc\logs.
                        using (var myService = new ManagementObject("Win32_Service.Name='" + ServiceName + "'"))
                        {
                            myService.Get();
                            var serviceExecutable = myService["PathName"].ToString();
                            serviceExecutable = serviceExecutable.Replace("\"", "");
                            if (serviceExecutable != null)
                            {
                                var currDir = Path.GetDirectoryName(serviceExecutable);
                                dir = Path.Combine(currDir, "logs");
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure in the lookup keeps the fallback directory and makes sure it
                        // exists. On success, the logs folder under the service directory is used
                        // as is.
                        Directory.CreateDirectory(dir);
                    }

                    temp.File = Path.Combine(dir, logFile);
                    // ActivateOptions makes log4net reopen the appender with the new File value.
                    // Only the first rolling appender is changed before the method returns.
                    temp.ActivateOptions();
                    return;
                }
            }
        }

        /// <summary>
        /// Does the same as ConfigureLogFile, but takes logFile as the full path and does no
        /// directory lookup.
        /// </summary>
        public void SetAppLog(string logFile)
        {
            foreach (log4net.Appender.IAppender appender in ((Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders)
            {
                var temp = appender as log4net.Appender.RollingFileAppender;
                if (temp != null)
                {
                    temp.File = logFile;
                    temp.ActivateOptions();
                    return;
                }
            }
        }

		/// <summary>
		/// Resets the root to Info first, so null or any unrecognized string ends at Info. Matching
		/// is case-insensitive, and "production" is treated as "info". RaiseConfigurationChanged
		/// then notifies log4net listeners of the new level.
		/// </summary>
		public void ConfigLoggingLevel(string level = null)
		{			
			((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = Level.Info;
			if (level != null)
			{
				if (string.Compare(level, "debug", true) == 0)
				{
					((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = Level.Debug;
				}
				else if (string.Compare(level, "production", true) == 0 || string.Compare(level, "info", true) == 0)
				{
					((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = Level.Info;
				}
				else if (string.Compare(level, "error", true) == 0)
				{
					((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = Level.Error;
				}
			}

			((Hierarchy)log4net.LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
		}

		private string Serialize(string message, object value = null)
		{			
			// Null properties are dropped: Info("x") logs {"Message":"x"}, while Info("x", 5) logs
			// {"Message":"x","Value":5}.
			JsonSerializerSettings serializerSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };
			return JsonConvert.SerializeObject(new {Message = message, Value=value}, serializerSettings);
		}

		public void Info(string message, object value = null)
		{
			this.LogInformation(Serialize(message, value));
		}

		public void Debug(string message, object value = null)
		{
			this.LogDebug(Serialize(message, value));
		}

		public void Error(string message, object value = null)
		{
			this.LogError(Serialize(message, value));
		}

		public void Log<T_STATE>(LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, T_STATE state, Exception exception, Func<T_STATE, Exception, string> formatter)
		{
			// A disabled level returns before the formatter is checked or called, so no message
			// text is built.
			if (!IsEnabled(logLevel))
			{
				return;
			}

			if (formatter == null)
			{
				throw new ArgumentNullException(nameof(formatter));
			}

			string message = formatter(state, exception);
			switch (logLevel)
			{
				default:
					break;

				case LogLevel.Trace: // log4net doesn't have trace... just log to debug.
				case LogLevel.Debug:
				case LogLevel.None: // no logLevel == None available, so just log to debug.
					logger.Debug(message, exception);
					break;

				case LogLevel.Information:
					logger.Info(message, exception);
					break;

				case LogLevel.Warning:
					logger.Warn(message, exception);
					break;

				case LogLevel.Error:
					logger.Error(message, exception);
					break;

				case LogLevel.Critical:
					logger.Fatal(message, exception);
					break;
			}
		}	

		/// <summary>
		/// Trace, None and any unlisted level fall to the default and report false.
		/// </summary>
		public bool IsEnabled(LogLevel logLevel)
		{
			bool isEnabled = false;
			switch (logLevel)
			{
				case LogLevel.Debug:
					isEnabled = logger.IsDebugEnabled;
					break;

				case LogLevel.Information:
					isEnabled = logger.IsInfoEnabled;
					break;

				case LogLevel.Warning:
					isEnabled = logger.IsWarnEnabled;
					break;

				case LogLevel.Error:
					isEnabled = logger.IsErrorEnabled;
					break;

				case LogLevel.Critical:
					isEnabled = logger.IsFatalEnabled;
					break;

				default:
					break;
			}

			return isEnabled;
		}

		public IDisposable BeginScope<T_STATE>(T_STATE state)
		{
			throw new NotImplementedException("Not supported by this logging implementation!");
		}
	}

	public sealed class CstClientLoggerProvider : ILoggerProvider
	{
		#region Fields
		/// <summary>
		/// Map of logger name to instance of logger.
		/// </summary>
		private readonly ConcurrentDictionary<string, Logger> loggers = new ConcurrentDictionary<string, Logger>();
		#endregion

		/// <inheritdoc/>
		public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
		{
			// GetOrAdd returns the existing Logger for a repeated category name; a new Logger is
			// built with the parameterless constructor.
			return loggers.GetOrAdd(categoryName, name => new Logger());
		}

		/// <inheritdoc/>
		public void Dispose()
		{
			// Only empties the cache; the log4net loggers and appenders are left as they are.
			loggers.Clear();
		}
	}
}
