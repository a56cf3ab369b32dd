/*
 * Provides the CDR batch run's logging and user-exception recording, and turns results and
 * components into text on the way. Every Publish overload ends in the ILog-taking string overload,
 * which formats one line and writes it at Warn level; the overloads that take no logger use
 * CdrLog. The Save overloads work out an object's display name and a Result's text, and all of
 * them reach the first Save, which passes the record to UserExceptionService. Both logger
 * properties share one lock and build their logger through CreateLogger the first time they are
 * read.
 */
using System;
using System.IO;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Core.Logging;
using Welririx.Core.Logging.Appender;
using Welririx.Core.Logging.Layout;
using Welririx.Core.Logging.Logger;

namespace Welririx.CDR.BatchProcesses
{
	public static class CdrBatchProcessLog
	{
		#region Member Variables

		/// <summary>
		/// A single lock guards the first-time creation of both loggers, so two threads cannot each
		/// build and configure a logger.
		/// </summary>
		private static readonly object _loggerSync = new object();

		private static ILog _CdrLog;

		private static ILog _billRunLog;

		#endregion Member Variables

		#region Properties

		public static ILog BillRunLog
		{
			get
			{
				// Double-checked: the outer test skips the lock once the logger exists, and the
				// inner test stops a thread that waited on the lock from creating it a second
				// time.
				if (_billRunLog == null)
				{
					lock (_loggerSync)
					{
						if (_billRunLog == null)
						{
							_billRunLog = CreateLogger("Welririx.CDR.CdrJournalRun", "CdrJournalRunEvents.txt");
						}
					}
				}
				return _billRunLog;
			}
		}

		public static ILog CdrLog
		{
			get
			{
				if (_CdrLog == null)
				{
					lock (_loggerSync)
					{
						if (_CdrLog == null)
						{
							_CdrLog = CreateLogger("Welririx.CDR.CdrJournalRun", "CdrJournalRunEvents.txt");
						}
					}
				}
				return _CdrLog;
			}
		}

		#endregion Properties

		#region Methods

		// Private Methods

		private static ILog CreateLogger(string loggerName, string fileName)
		{
			ILog result = LogService.GetLogger(loggerName);
			var fileAppender = new RollingFileAppender();
			// The appender's file sits in the same directory as the configured log destination
			// file. For example, a destination of logs/app.log gives logs/CdrJournalRunEvents.txt.
			var logSourceFile = new FileInfo(ServerApplication.SysConfig.LogDestinationFile);
			var directory = logSourceFile.Directory;
			// If the destination path has no parent directory, no appender is attached and the log
			// level is not changed, but the logger is still returned.
			if (directory != null)
			{
				fileAppender.FileName = Path.Combine(directory.FullName, fileName);
				fileAppender.RollingStyle = RollingFileAppender.RollingMode.Minute;
				fileAppender.Layout = new ResultLayout();

				// This cast throws InvalidCastException if the logging service returns a logger
				// that is not a DefaultLogger.
				var logger = (DefaultLogger) result.Logger;
				logger.LogLevel = Result.GetLevel(ServerApplication.SysConfig.LogMinSeverity);

				logger.AddAppender(fileAppender);
			}
			return result;
		}

		// Public Methods

		public static Result Save(int accountKey, string description, object objectEntity, int processKey,
			IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
		{
			var component = objectEntity as IComponent;

		    // Components are named by MonikerName and anything else by ToString. A null
		    // objectEntity throws NullReferenceException here.
		    var objName = component != null ? component.MonikerName : objectEntity.ToString();

			return UserExceptionService.Save(accountKey, description, objName, processKey, user, processType, scheduleKey);
		}

		public static Result Save(int accountKey, Result badResult, object objectEntity, int processKey,
			IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
		{
			var component = objectEntity as IComponent;

			var objName = component != null ? component.MonikerName : objectEntity.ToString();

			// The name is already resolved and is passed as the object argument, so the first
			// overload's ToString leaves it unchanged.
			return Save(accountKey, Converter.ResultToString(badResult), objName, processKey, user, processType,
				scheduleKey);
		}

		public static Result Save(int accountKey, Result badResult, string objectName, int processKey, IAccessUser user,
			UserExceptionProcessType processType, int scheduleKey)
		{
			return Save(accountKey, Converter.ResultToString(badResult), objectName, processKey, user, processType,
				scheduleKey);
		}

		public static void Publish(object source, Result resultToLog)
		{
			Publish(source, Converter.ResultToString(resultToLog));
		}

		public static void Publish(object source, string description)
		{
			Publish(CdrLog, source, description);
		}

		public static void Publish(string callerClassName, Result resultToLog)
		{
			Publish(CdrLog, callerClassName, Converter.ResultToString(resultToLog));
		}

		public static void Publish(string callerClassName, string description)
		{
			Publish(CdrLog, callerClassName, description);
		}

		public static void Publish(ILog logger, object source, string description)
		{
			var component = source as IComponent;

			var objName = component != null ? component.MonikerName : source.ToString();

			Publish(logger, objName, description);
		}

		public static void Publish(ILog logger, string callerClassName, string description)
		{
			// For example, callerClassName X and description started produce " <X>: started",
			// which is written at Warn level whatever the message's severity.
			var messageToLog = string.Join("", new string[] {" <", callerClassName, ">: ", description});

			logger.Warn(messageToLog);
		}

		#endregion Methods
	}
}
