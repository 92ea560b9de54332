using System;
using System.Xml;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

using log4net;
using log4net.Core;
using log4net.Config;

namespace Belnelia.BPC.OpcUa.Server
{
	/// <summary>
	/// Helper methods for log4net logging.
	/// </summary>
	public class LogHelper
	{

        /// <summary>
        /// Defines the behavior for exceptions passed to logging messages.
        /// </summary>
        [Flags]
        public enum ExceptionHandlingPolicy
        {
            /// <summary>
            /// Excepton 'exception.Message' string is included in the logging message.
            /// </summary>
            IncludeTopMessage = 0x0001,

            /// <summary>
            /// Excepton 'innerException.Message' strings are included in the logging message..
            /// </summary>
            IncludeInnerMessages = 0x0002,

            /// <summary>
            /// Excepton 'exception.StackTrace' is included in the logging message.
            /// </summary>
            IncludeTopStackTrace = 0x0004,

            /// <summary>
            /// Excepton 'innerException.StackTrace' strings are included in the logging message.
            /// </summary>
            IncludeInnerStackTraces = 0x0008,

            /// <summary>
            /// The exception is ignored.  The exception is not written to the logging message.
            /// </summary>
            IgnoreExceptions = 0x0010
        }

        /// <summary>
        /// Exception handling policy that matches the log4net appender formatting.
        /// </summary>
        private const ExceptionHandlingPolicy Log4NetExceptionHandlingPolicy =
            ExceptionHandlingPolicy.IncludeTopMessage | ExceptionHandlingPolicy.IncludeTopStackTrace;

        /// <summary>
        /// LogHelper constuctor.
        /// </summary>
        private LogHelper() 
        {
        }

        /// <summary>
        /// LogMessage
        /// </summary>
		private static void LogMessage(ILog log, Level level, string message, Exception exception)
        {
            //  Check of logging should ignore exceptions...
            //
            if (exception != null &&
                (DefaultExceptionHandlingPolicy & ExceptionHandlingPolicy.IgnoreExceptions) == ExceptionHandlingPolicy.IgnoreExceptions)
            {
                //  Ignore the exception all together.
                //
                exception = null;
            }

            //  Check the logging policy for specifying 
            //  the exceptions...Not very useful, as the 
            //  log4Net appenders will format the exceptions in the
            //  log files.  But we do have flexability in logging topic
            //  messages in the header of log file.
            //
            if (exception != null && DefaultExceptionHandlingPolicy != Log4NetExceptionHandlingPolicy)
            {
                // Reached only when the policy is not exactly IncludeTopMessage |
                // IncludeTopStackTrace. For that pair log4net receives the exception object and
                // formats it itself; for any other policy the text is built here.
                string formattedException = "";

                //  If the message is included...
                //
                if ((DefaultExceptionHandlingPolicy & ExceptionHandlingPolicy.IncludeTopMessage) ==
                    ExceptionHandlingPolicy.IncludeTopMessage)
                {
                    //  Add the top level exception type
                    //  and the message.
                    //
                    formattedException += string.Format("\n   {0}: {1}",
                        exception.GetType().FullName, exception.Message);

                    //  If the exception is set and the 
                    //  stack trace is specified...
                    //
                    if (exception.StackTrace != null && 
                        (DefaultExceptionHandlingPolicy & ExceptionHandlingPolicy.IncludeTopStackTrace) ==
                         ExceptionHandlingPolicy.IncludeTopStackTrace)
                    {
                        //  add the stack trace.
                        //
                        formattedException += string.Format("\n{0}",
                            exception.StackTrace);
                    }
                }

                //  Now, get the first inner exception...
                //
                Exception innerException = exception.InnerException;
                // Inner exceptions are walked only when IncludeInnerMessages is set, so
                // IncludeInnerStackTraces alone adds nothing. Likewise the top stack trace above
                // needs IncludeTopMessage.
                if (innerException != null && 
                    (DefaultExceptionHandlingPolicy & ExceptionHandlingPolicy.IncludeInnerMessages) ==
                     ExceptionHandlingPolicy.IncludeInnerMessages)
                {
                    //  While we have inner exceptions available...
                    //
                    while (innerException != null)
                    {
                        //  Add the inner exception type
                        //  and the message.
                        //
                        formattedException += string.Format("\n   {0}: {1}",
                            innerException.GetType().FullName, innerException.Message);

                        //  If the exception is set and the 
                        //  stack trace is specified...
                        //
                        if (innerException.StackTrace != null && 
                            (DefaultExceptionHandlingPolicy & ExceptionHandlingPolicy.IncludeInnerStackTraces) ==
                             ExceptionHandlingPolicy.IncludeInnerStackTraces)
                        {
                            //  add the innner stack trace.
                            //
                            formattedException += string.Format("\n{0}",
                                innerException.StackTrace);
                        }

                        //  Now get the next inner exception if it exists...
                        //
                        innerException = innerException.InnerException;
                    }
                }

                //  Add the formatted exception...
                //  to the message.
                //
                message += formattedException;

                //  Pass in null, as we have now handled the exception(s)...
                //
                exception = null;
            }

            //  Call the logger appropriately.
            //
            if (level == Level.Info) 
                log.Info(message, exception);
            else if (level == Level.Debug) 
                log.Debug(message, exception);
            else if (level == Level.Warn) 
                log.Warn(message, exception);
            else if (level == Level.Error) 
                log.Error(message, exception);
            else if (level == Level.Fatal) 
                log.Fatal(message, exception);
            else
                log.Logger.Log(log.GetType(), level, message, exception);
		}

        /// <summary>
        /// LogMessage
        /// </summary>
		private static void LogMessage(ILog log, Level level, string header, string format, params object[] args)
        {
            // Logging must never throw into the caller, so any failure while formatting or writing
            // is caught here and sent to System.Diagnostics.Trace instead.
            try 
            {
                //  If the log is looking for this level...
                //
                if (log.Logger.IsEnabledFor(level))
                {
                    //  Format the log entry.
                    //
                    string msg = format;
                    // A null or empty format is logged as an empty message, and the caller's
                    // header is still written.
                    if (!String.IsNullOrEmpty(format))
                    {
                        //  If we can format the output, do so...
                        //
                        try 
                        {
                            // With null args the format is logged verbatim. A params call with no
                            // extra arguments passes an empty array, so string.Format still runs,
                            // and stray braces land in the catch below.
                            if (null != args)
                                msg = string.Format(format, args);
                        }
                        catch (Exception ex)
                        {
                            //  Shouldn't happen, but...
                            //
                            msg = string.Format("*** LOG_FORMATTING_ERROR ***: Error trying to format log message. Error: {1}, Format: '{0}'", 
                                format, ex.Message);
                        }
                    }

                    //  Make sure the message is not null.
                    //
                    msg = msg != null ? msg : "";

                    //  Log the entry.
                    //
                    LogMessage(log, level,
                        string.Format("{0,-20}: {1}", header, msg),
                        (Exception)null); //  Don't pass an exception.
                }
            } 
            catch (Exception ex)
            {
                //  If the logging system fails, log a message to the trace.
                //
                System.Diagnostics.Trace.WriteLine(string.Format("Failed to log message. {0}\n{1}", 
                    ex.Message,
                    ex.StackTrace));
            }
        }

        /// <summary>
        /// Main logging entry point...
        /// </summary>
		public static void Log(ILog log, Level level, bool includeClass, string format, params object[] args)
		// Inputs:
        //	   log -- logger instance
        //	   level -- requested log entry level (Fatal, Error, Warn, Info, Debug, Trace, ...)
		//     includeClass -- includes class name in formatted source member name (otherwise just the method name)
        //	   format -- message to log
        //	   args -- arguments to formatted message
		//
        //  Output
        //     None.
		//
		// Requires:
		//	   log != null
		//
		// Effects
        //     Logs the requested level information with formatting on the source member name.
		{
			// The header is the calling member name, left-aligned in 20 columns and never cut,
			// e.g. "VerifyPassword" followed by six spaces and then ": text".
			LogMessage(log, level, FormatSourceMember(log, includeClass), format, args);
		}

        /// <summary>
        /// Log a formatted exception at the specified level...
        /// </summary>
		public static void LogException(ILog log, Level level, bool includeClass, string message, Exception exception)
        {
            // This takes the overload that applies the exception policy, so the exception is
            // expanded or passed on according to DefaultExceptionHandlingPolicy.
            LogMessage(log, level, FormatSourceMember(log, includeClass) + "(): " + message, exception);
        }

        /// <summary>
        /// EnteringBase method
        /// </summary>
		private static int EnteringBase(ILog log, Level level, bool includeClass, string header, string body)
		{
			// Format header.
            //
			header = FormatSourceMember(log, includeClass) + header;

			// Log entering.
            //
            LogMessage(log, level, "Entering " + header + (body == null ? "" : body), (Exception)null);

			// Return start time.
            //
			return Environment.TickCount;
		}

        /// <summary>
        /// Entering
        ///
        /// Generate an entering log message.  Parameters array
        /// are formattted as method parameters after the 
        /// calling method name...
        ///
        /// Output
        ///     Returns the current tick count.
        /// </summary>
		public static int Entering(ILog log, Level level, bool includeClass, params object[] parameters)
		//
        //	Inputs
        //	   log logger instance
		//
        //	Output
        //     Returns tick count if logging is enabled otherwise 0.
		//
		{
            //  If the log is configured for this level...
            //
			if (log.Logger.IsEnabledFor(level)) 
			{
				// Each parameter is rendered by FormatParameter, e.g. parameters (5, "a") give
				// "Entering Method(5, a).". A call with no parameters gets an empty array and
				// "Entering Method().".
				if (parameters != null && parameters.Length > 0)
				    return EnteringBase(log, level, includeClass, "(" + AppendParameters(parameters) + ").", null);
				else
                    return EnteringBase(log, level, includeClass, "().", null);
            }
			// Zero means the entry was not logged. FormatElapsedTime treats 0 as having no start
			// time, so the matching exit line then carries no elapsed time.
			return 0;
		}

        /// <summary>
        /// Exiting helper method...
        /// </summary>
		private static void ExitingBase(ILog log, Level level, bool includeClass, string header, string body, int startTickCount)
        {
            // The source member is looked up inside LogHelper so that the stack walk skips these
            // frames and names the first Belnelia.BPC. caller outside this class.
            header = FormatSourceMember(log, includeClass) + header;

            // Example: a start tick of 1000 and a current tick of 1012, with a result of 42, give
            // "Exiting Method() returning 42. after 12 ms".
            LogMessage(log, level, "Exiting " + header + (body == null ? "" : body) + FormatElapsedTime(startTickCount), (Exception)null);
        }

        /// <summary>
        /// Exiting void method...
        /// </summary>
		public static void Exiting(ILog log, Level level, bool includeClass, int startTickCount)
        {
            // The level test comes before the stack walk, so a disabled level costs only this
            // check.
            if (log.Logger.IsEnabledFor(level))
            {
                ExitingBase(log, level, includeClass, "().", null, startTickCount);
            }
        }

        /// <summary>
        /// Exiting logging method.
        /// </summary>
		public static T Exiting<T>(ILog log, Level level, bool includeClass, int startTickCount, T result)
        {
            // The result is returned whether or not the level is enabled, so callers can always
            // write "return LogHelper.Exiting(...)".
            if (log.Logger.IsEnabledFor(level)) 
            {
                // A null result is written as "null". Int, DateTime and double results use the
                // invariant culture.
                ExitingBase(log, level, includeClass, "() returning " + FormatParameter(result) + ".", null, startTickCount);
            }
            return result; // convenient for method implementations that wish to log and return a result
        }

        /// <summary>
        /// Trace logging.
        /// </summary>
		public static void Trace(ILog log, bool includeClass, string format, params object[] args)
		// Inputs:
        //	   log -- logger instance
		//     includeClass -- includes class name in formatted source member name (otherwise just the method name)
        //	   format -- message to log
        //	   args -- arguments to formatted message
		// Requires:
		//	   log != null
		// Effects
        //     Logs Trace level information.
		{
			// ILog has no Trace shortcut, so LogMessage passes this level to log.Logger.Log.
			Log(log, Level.Trace, includeClass, format, args);
		}

        /// <summary>
        /// Debug logging.
        /// </summary>
		public static void Debug(ILog log, bool includeClass, string format, params object[] args)
		// Inputs:
        //	   log -- logger instance
		//     includeClass -- includes class name in formatted source member name (otherwise just the method name)
        //	   format -- message to log
        //	   args -- arguments to formatted message
		// Requires:
		//	   log != null
		// Effects
        //     Logs Debug level information.
		{
            Log(log, Level.Debug, includeClass, format, args);
		}

        /// <summary>
        /// Info logging.
        /// </summary>
		public static void Info(ILog log, bool includeClass, string format, params object[] args)
		// Inputs:
        //	   log -- logger instance
		//     includeClass -- includes class name in formatted source member name (otherwise just the method name)
        //	   format -- message to log
        //	   args -- arguments to formatted message
		// Requires:
		//	   log != null
		// Effects
        //     Logs Info level information.
		{
			Log(log, Level.Info, includeClass, format, args);
		}

        /// <summary>
        /// Exception logging.
        /// </summary>
		public static void InfoException(ILog log, bool includeClass, string message, Exception exception)
        {
            // With the default policy the exception's message chain is appended to the text, and
            // log4net receives no exception object.
            LogException(log, Level.Info, includeClass, message, exception);
		}

        /// <summary>
        /// Warning logging.
        /// </summary>
		public static void Warn(ILog log, bool includeClass, string format, params object[] args)
		// Inputs:
        //	   log -- logger instance
		//     includeClass -- includes class name in formatted source member name (otherwise just the method name)
        //	   format -- message to log
        //	   args -- arguments to formatted message
		// Requires:
		//	   log != null
		// Effects
        //     Logs Warn level information.
		{
			Log(log, Level.Warn, includeClass, format, args);
		}

        /// <summary>
        /// Warn with exception logging.
        /// </summary>
		public static void WarnException(ILog log, bool includeClass, string message, Exception exception)
        {
            LogException(log, Level.Warn, includeClass, message, exception);
		}

        /// <summary>
        /// Error logging.
        /// </summary>
		public static void Error(ILog log, bool includeClass, string format, params object[] args)
		// Inputs:
        //	   log -- logger instance
		//     includeClass -- includes class name in formatted source member name (otherwise just the method name)
        //	   format -- message to log
        //	   args -- arguments to formatted message
		// Requires:
		//	   log != null
		// Effects
        //     Logs Error level information.
		{
			Log(log, Level.Error, includeClass, format, args);
		}

        /// <summary>
        /// Error with exception logging.
        /// </summary>
		public static void ErrorException(ILog log, bool includeClass, string message, Exception exception)
        {
            LogException(log, Level.Error, includeClass, message, exception);
		}

        /// <summary>
        /// Fatal logging.
        /// </summary>
        public static void Fatal(ILog log, bool includeClass, string format, params object[] args)
        // Inputs:
        //	   log -- logger instance
        //     includeClass -- includes class name in formatted source member name (otherwise just the method name)
        //	   format -- message to log
        //	   args -- arguments to formatted message
        // Requires:
        //	   log != null
        // Effects
        //     Logs Fatal level information.
        {
            Log(log, Level.Fatal, includeClass, format, args);
        }

        /// <summary>
        /// Fatal with exception logging.
        /// </summary>
		public static void FatalException(ILog log, bool includeClass, string message, Exception exception)
        {
            LogException(log, Level.Fatal, includeClass, message, exception);
		}

        /// <summary>
        /// Exception thrown logging.
        /// </summary>
		public static Exception Throwing(ILog log, Level level, bool includeClass, Exception exception)
        {
            //  If the log is configured for this level...
            //
            if (log.Logger.IsEnabledFor(level)) 
            {
                // Callers pass an exception that has not been thrown yet, so its StackTrace is
                // still null. Only type and message lines appear, even under policies that include
                // stack traces.
                LogMessage(log, level,
                    FormatSourceMember(log, includeClass) + "(): Exception thrown.",
                    exception);
            }

            // The exception is returned so the caller can write "throw LogHelper.Throwing(...)".
            // It is returned whether or not it was logged.
            return exception; 
        }

        /// <summary>
        /// Gets the calling method name and class name.
        /// </summary>
        /// <param name="log">The Log4Net logger.</param>
        /// <param name="includeClass">if set to <c>true</c> [include class].</param>
        /// <returns></returns>
		private static string FormatSourceMember(ILog log, bool includeClass)
		//
        //	Inputs
        //	   log logger instance to use.  
        //     includeClass If true include method and class name,
        //     otherwise only the method name,
		//
        //  Output
        //     Returns a string indicating the calling class and method.
        //
        {
            //  Setup the method name result string.
            //
            string method = "";

            //  Get the stack trace for this call.
            //
            foreach( StackFrame fr in new StackTrace().GetFrames())
            {
                //  Get the method...
                //
                MethodBase mb = fr.GetMethod();

                //  Get the reflected type for the method...
                //
                if( mb.ReflectedType != null) 
                {
                    //  If this is a logging routine or trace helper routine, move onto next frame....
                    //
                    if( !mb.ReflectedType.FullName.StartsWith("Belnelia.BPC.") ||
                        mb.ReflectedType.Name == "LogHelper" ) 
                        continue;

                    //  We found a useful class method...
                    //
                    if( includeClass)
                        method = mb.ReflectedType.Name + ".";

                    //  Add the method name....
                    //
                    method += mb.Name;

                    //  We found it, break the loop...
                    //
                    break;
                } 
                else 
                {
                    //  In some cases, we don't get a reflected type, 
                    //  so we will use this name.... 
                    //
                    method += mb.Name;

                    //  We found it, break the loop...
                    //
                    break;
                }
            }

            //  If the string is empty...
            //
            if (string.IsNullOrEmpty(method))
            {
                //  Make sure the result is readable...
                //
                return "UnknownMember";
            }

            //  Return the method...
            //
            return method;
		}

        /// <summary>
        /// Format parameter as string for logging.
        /// </summary>
        /// <param name="item">Method variable item to format.</param>
        /// <returns>A string formatted according to data type provided.</returns>
		private static string FormatParameter(object item)
		//
        //	Input
        //	   item Any managed object (reference type or bozed unboxed value type) or pointer (not a reference type) that needs to be logged
		//
        //	Output
        //     Returns a string parameter for the specified item.
		//
        {
            //  Format the result as a basic string...
            //
            string result = "null";

            //  If there is an item to format...
            //
            if (item != null)
            {
                //  If it's an int..
                //
                if( item is int)
                    result = ((int)item).ToString(CultureInfo.InvariantCulture);

                //  If it's a datetime...
                //
                else if( item is DateTime) 
                    result = ((DateTime)item).ToString(CultureInfo.InvariantCulture);

                //  If it's a double...
                //
                else if( item is double) 
                    result = ((double)item).ToString(CultureInfo.InvariantCulture);

                //  Use the default toString() method...
                //
                else 
                    result = item.ToString();
            }

            //  Return the result...
            //
            return result;
		}

        /// <summary>
        /// Append the parameter to the logging reference string.
        /// </summary>
        /// <param name="items">Collecton of parameter items to format.</param>
        /// <returns>A formatted string reference of the items collection.</returns>
		private static string AppendParameters(params object[] items)
		//
        //	Inputs
		//
        //	   items -- optional sequence of items to log as if parameters to a method.
		//
		//	Output
        //     Returns a string of formatted logging type for the items.
		//
        {
            //  Setup the result...
            //
            string result = "";

            //  If there are items to format...
            //
            if (items != null) 
            {
                //  Foreach item....
                //
                for( int n=0; n < items.Length; n++)
                {
                    //  If the result is not empty, add a continuation comma...
                    //
                    if (!string.IsNullOrEmpty(result))
                    {
                        // The separator test looks at the text so far, so an item that formats as
                        // an empty string adds no comma. For example, items ("", 5) give "5".
                        result += ", ";
                    }

                    //  Format the item into the result...
                    //
                    result += FormatParameter(items[n]);
                }
            }

            //  Return the result, as formatted.
            //
            return result;
		}

        /// <summary>
        /// Formats the elapsed time.
        /// </summary>
        /// <param name="startTickCount">The start tick count.</param>
        /// <returns></returns>
		private static string FormatElapsedTime(int startTickCount)
        // Input:
        //  startTickCount  the number of milliseconds at start of method
        // Output: 
		//     if startPickCount equals zero, return empty;
        //     otherwise return number of milliseconds between Environment.TickCount and startTickCount
        {
            string msg = "";
            // Zero comes from Entering when the level was disabled. A real tick count that happens
            // to equal 0 is also treated as having no start time.
            if (startTickCount != 0)
            {
                // In the default unchecked context the subtraction wraps with TickCount. Example:
                // a start of int.MaxValue - 10 and a current tick of int.MinValue + 5 still give
                // 16.
                int elapsedTimeInMilliseconds = Environment.TickCount - startTickCount;
                // A negative difference cannot be shown as a duration, so it is left out of the
                // message.
                if (elapsedTimeInMilliseconds >= 0) 
                {
                    // The leading space lets this suffix follow the header directly, e.g. " after
                    // 250 ms".
                    msg = msg + " after " + elapsedTimeInMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms";
                }
            }

            return msg;
		}

        /// <summary>
        /// Gets the line number from the XML reader.
        /// </summary>
        /// <param name="reader">The XmlReader instance</param>
        /// <returns>Formatted string representation of the XmlReader</returns>
		public static string GetLineNumber(XmlReader reader)
        {
            // Only XmlTextReader is checked for a line number. Any other reader type, including a
            // null reader, yields "n/a".
            if (reader is XmlTextReader)
            {
                return ((XmlTextReader)reader).LineNumber.ToString();
            }

            return "n/a";
		}

        /// <summary>
        /// Returns the line position of an XML reader.
        /// </summary>
        /// <param name="reader">XML reader</param>
        /// <returns>Line position of an XML reader</returns>
		public static string GetLinePosition(XmlReader reader)
        {
            if (reader is XmlTextReader)
            {
                return ((XmlTextReader)reader).LinePosition.ToString();
            }

            return "n/a";
		}

        /// <summary>
        /// Formats a string according to our standard conventions
        /// </summary>
		public static string FormatStandardMessage(string sessionName, int groupId, string msg)
        {
            //  Make sure the session name is not null.
            //
            if (sessionName == null)
            {
                // A null session name is printed as blanks in its 13-column field.
                sessionName = "";
            }
            
            //  Return the group id as a string, if set...
            //
            string id = "";
            // A group id of zero or below leaves the id column blank.
            if (groupId > 0)
            {
                id = groupId.ToString();
            }

            // The session name is left-aligned in 13 columns and the id right-aligned in 6,
            // followed by ':' and then " msg" only when msg is non-empty. For ("S1", 42, null) the
            // line ends with "42:".
            return string.Format("{0,-13} {1,6}:{2}", 
                sessionName,
                id,
                (string.IsNullOrEmpty(msg) ? "" : " " + msg));
        }

		/// <summary>
		///  For Log4Net, adjust the policy to use to log exceptions.
		/// </summary>
        public static ExceptionHandlingPolicy DefaultExceptionHandlingPolicy
            = ExceptionHandlingPolicy.IncludeTopMessage |
              ExceptionHandlingPolicy.IncludeInnerMessages;
    }
}
