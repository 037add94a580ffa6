using System.IO;

namespace Rebex.TlsProxy.Util
{
	public static class ExecutablePath
	{
		/// <summary>
		/// Resolves a path relative to the folder of the executable; throws when there is no such file.
		/// </summary>
		public static string FindFile(string relativePath)
		{
			var path = ProgramSettings.ResolveFromBaseDirectory(relativePath);
			if (!File.Exists(path))
				throw new FileNotFoundException($"File '{path}' not found.", path);
			return path;
		}
	}
}
