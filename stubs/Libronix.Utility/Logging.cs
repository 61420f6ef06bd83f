// Stand-in for the outside Libronix.Utility.Logging library: writes "level name: message" lines to
// standard error at Warn and above.
using System;
using System.Diagnostics;
using System.Globalization;

namespace Libronix.Utility.Logging
{
	public sealed class Logger
	{
		internal Logger(string name) => m_name = name;

		public bool IsDebugEnabled => false;

		public void Debug(string format, params object[] args) => Write("Debug", false, format, args);

		public void Info(string format, params object[] args) => Write("Info", false, format, args);

		public void Warn(string format, params object[] args) => Write("Warn", true, format, args);

		public void Error(string format, params object[] args) => Write("Error", true, format, args);

		private void Write(string level, bool isEnabled, string format, object[] args)
		{
			if (isEnabled)
				Console.Error.WriteLine("{0} {1}: {2}", level, m_name, Format(format, args));
		}

		// A message without arguments is written as it is, so it may hold braces.
		internal static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);

		private readonly string m_name;
	}

	public static class LogManager
	{
		public static Logger GetLogger(string name) => new Logger(name);
	}

	public static class LogUtility
	{
		public static IDisposable TimedInfo(this Logger logger, string format, params object[] args) => Timed(logger.Info, format, args);

		public static IDisposable TimedDebug(this Logger logger, string format, params object[] args) => Timed(logger.Debug, format, args);

		private static IDisposable Timed(Action<string, object[]> log, string format, object[] args)
		{
			string message = Logger.Format(format, args);
			log(message, Array.Empty<object>());
			var stopwatch = Stopwatch.StartNew();
			return Scope.Create(() => log("{0} ({1} ms)", new object[] { message, stopwatch.ElapsedMilliseconds }));
		}
	}
}
