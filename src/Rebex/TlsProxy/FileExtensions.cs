namespace Rebex.TlsProxy;

/// <summary>
/// Helper extensions for <see cref="File"/>.
/// </summary>
public static class FileExtensions
{
    /// <summary>
    /// Reads a file from the file system.
    /// </summary>
    /// <param name="filePath">File path.</param>
    /// <param name="fileType">File type.</param>
    /// <returns>File content.</returns>
    /// <exception cref="FileNotFoundException">If file does not exists.</exception>
    /// <exception cref="IOException">When any error occurred.</exception>
    public static string ReadFileOrThrow (string filePath, string? fileType = null)
    {
        // The not-found helper is expected to throw; if it returned, the read below would still
        // run.
        if (!File.Exists (filePath))
            throw new FileNotFoundException ($"The {DescribeFile (filePath, fileType)} not found", filePath);

        try
        {
            return File.ReadAllText (filePath);
        }
        catch (Exception ex)
        {
            // Checked again because the file can be removed between the first check and the read;
            // that case is reported as not found rather than as a read error.
            if (!File.Exists (filePath))
                throw new FileNotFoundException ($"The {DescribeFile (filePath, fileType)} not found", filePath);

            throw new IOException ($"Cannot read {DescribeFile (filePath, fileType)}: {ex.Message}", ex);
        }
    }

    private static string DescribeFile (string filePath, string? fileType) => (fileType == null ? "file" : fileType + " file") + " '" + filePath + "'";

    /// <summary>
    /// Returns last write time of <paramref name="filePath"/>, or <see cref="DateTime.MinValue"/> when that is not known.
    /// </summary>
    /// <param name="filePath"><see cref="string"/> with path to file to get write time of.</param>
    /// <returns>Last write time to file, or <see cref="DateTime.MinValue"/> when that is not known.</returns>
    public static DateTime GetWriteTimeSafe (string filePath)
    {
        // A bad path throws in the FileInfo constructor; that is caught here too. For a file that
        // does not exist, LastWriteTime returns a fixed placeholder time rather than throwing, so
        // MinValue is not the only "unknown" result.
        try
        {
            FileInfo fileInfo = new FileInfo (filePath);
            return fileInfo.LastWriteTime;
        }
        catch
        {
            // ignore
        }

        return DateTime.MinValue;
    }
}
