// Stand-in for the log writers of the maker's Rebex libraries (Rebex.Common): the level enum, the log writer
// interface the proxy writes to, a printf-style base class, and the file and tee writers.
using System.Globalization;

namespace Rebex
{
	/// <summary>Log levels in ascending order of importance; a writer logs what is at or above its Level.</summary>
	public enum LogLevel
	{
		None,
		Trace,
		Verbose,
		Debug,
		Info,
		Notice,
		Warning,
		Error,
		Fatal,
		Max,
	}

	public interface ILog
	{
		LogLevel Level { get; }

		void Log(LogLevel level, Type objectType, int objectId, string area, string message);
	}

	/// <summary>Base of log writers: filters by level, then passes the entry to Inner_Log.</summary>
	public abstract class PrintfLogger : ILog
	{
		protected LogLevel loggingLevel;

		LogLevel ILog.Level => loggingLevel;

		void ILog.Log(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			if (level >= loggingLevel)
				Inner_Log(level, objectType, objectId, area, message);
		}

		public abstract void Inner_Log(LogLevel level, Type objectType, int objectId, string area, string message);
	}

	/// <summary>Appends one line per entry to a text file.</summary>
	public class FileLogWriter : PrintfLogger
	{
		private readonly string path;
		private readonly object sync = new object();

		public FileLogWriter(string path, LogLevel level)
		{
			this.path = path;
			loggingLevel = level;
			var directory = Path.GetDirectoryName(Path.GetFullPath(path));
			Directory.CreateDirectory(directory);
			File.AppendAllText(path, "");
		}

		public override void Inner_Log(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}({3}) {4}: {5}{6}",
				DateTime.Now, level, objectType?.Name, objectId, area, message, Environment.NewLine);
			lock (sync)
				File.AppendAllText(path, line);
		}
	}

	/// <summary>Passes each entry to several writers, each filtering by its own level.</summary>
	public class TeeLogWriter : ILog
	{
		private readonly ILog[] writers;

		public TeeLogWriter(ILog[] writers)
		{
			this.writers = writers;
		}

		public LogLevel Level => writers.Min(w => w.Level);

		public void Log(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			foreach (var writer in writers)
			{
				if (level >= writer.Level)
					writer.Log(level, objectType, objectId, area, message);
			}
		}
	}
}
