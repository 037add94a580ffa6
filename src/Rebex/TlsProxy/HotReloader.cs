/*
 * Keeps an instance of T built from a watched file and rebuilds it when the file's bytes change.
 * The watcher's Changed events are throttled and routed to Reload. Reload reads the file with
 * retries and compares a SHA-1 hash with the last one. Only on a difference does it build a new
 * instance, using the content factory, or the default factory when the file is missing, and then
 * raise Reloaded with the new and old instances. Start does the first load before it enables
 * events, while Stop and Dispose turn events off. The hash state is shared between the watcher
 * thread and explicit calls under a lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Castle.Core;

namespace Rebex.TlsProxy;

public class HotReloader<T> : IDisposable, IStartable
{
    #region Members

    public delegate void ReloadedEventHandler(object sender, T newInstance, T oldInstance);
	
    const int RetryDelayMs = 100;
    /// <summary>
    /// A one-byte hash never equals a 20-byte SHA-1 result or EmptyHash, so the first Reload always
    /// builds an instance, even when the file is missing.
    /// </summary>
    static readonly byte[]? InitialHash = new byte[1];
    /// <summary>
    /// Stands for a missing file, so two reads of a missing file compare equal and the default
    /// instance is not rebuilt.
    /// </summary>
    static readonly byte[] EmptyHash = Array.Empty<byte>();
	
    readonly Func<T> defaultFactory;
    readonly Func<byte[], T> existingFactory;
    byte[]? readContent;
    /// <summary>
    /// The content behind the current Instance. It is set only after the factory succeeds, and
    /// CreateInstance rebuilds from it.
    /// </summary>
    byte[]? loadedContent;
	
    FileSystemWatcher? watcher;
    readonly HashAlgorithm hashAlgorithm = SHA1.Create();
    byte[]? lastHash = InitialHash;
    readonly TimeSpan readTimeout = TimeSpan.FromSeconds(10);

    #endregion

    #region Delegate & Events

    public event ReloadedEventHandler? Reloaded;
	
    #endregion

    #region Construction & Destruction

    public HotReloader(string? fileName, Func<byte[], T> factoryMethodExisting, Func<T> factoryMethodDefault)
    {
	    if (fileName is null) throw new ArgumentNullException(nameof(fileName));
	    
	    defaultFactory = factoryMethodDefault ?? throw new ArgumentNullException(nameof(factoryMethodDefault));
		existingFactory = factoryMethodExisting ?? throw new ArgumentNullException(nameof(factoryMethodExisting));
        
		// A bare file name has an empty directory, which is mapped to "." so the current directory
		// is watched.
		var path = Path.GetDirectoryName(fileName) ?? "/";
		if (path == string.Empty) path = ".";
        watcher = new FileSystemWatcher(path, Path.GetFileName(fileName));
	    // The filter drops created, deleted and renamed notifications. Throttle waits for one
	    // second without further changes, so a burst of writes gives a single Reload. Nothing
	    // arrives until Start enables the watcher.
	    Observable.FromEventPattern<FileSystemEventArgs>(watcher, "Changed").Where(p => p.EventArgs.ChangeType == WatcherChangeTypes.Changed).Throttle(TimeSpan.FromSeconds(1)).Subscribe(OnFileChanged);

        FileName = fileName;
    }

    public void Dispose()
    {
	    // A null watcher marks an object that is already disposed, so a second Dispose does
	    // nothing.
	    if (watcher != null)
	    {
		    watcher.EnableRaisingEvents = false;
		    watcher.Dispose();
		    hashAlgorithm.Dispose();
		    watcher  = null;
		    loadedContent  = null;
		    readContent  = null;
	    }
    }
    
	#endregion
	
	#region Properties

    public string FileName
    {
        get;
    }

    public bool IsWatching => watcher!.EnableRaisingEvents;

    public T? Instance
    {
        get;
        private set;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds a fresh T from the content behind the current instance rather than returning
    /// Instance. After a load from a missing file, or before any load, it returns default, not the
    /// default factory's output.
    /// </summary>
    public T? CreateInstance() => loadedContent == null ? default(T) : Create(loadedContent);

    public void Reload(bool throwOnError)
    {
        Serilog.Log.Debug("'{FileName:l}' was changed - re-reading.", FileName);

        // The read, with its retry delays, runs before the lock is taken, so a locked file does
        // not hold up other callers during the wait.
        var content = ReadFile(throwOnError);

        // The hash object and the last hash are shared by the watcher thread and explicit Reload
        // or Start calls.
        lock (hashAlgorithm)
        {
            var hash = content == null ? EmptyHash : hashAlgorithm!.ComputeHash(content, 0, content.Length);
            // Unchanged content, such as a save that rewrites the same bytes, stops here without
            // building anything or raising Reloaded.
            if (lastHash!.SequenceEqual(hash))
            {
                Serilog.Log.Debug("'{FileName:l}' content has not changed.", FileName);
                return;
            }
            readContent = content;
            lastHash = hash;
        }
        
        try
        {
            // Locking on the watcher serializes instance creation and the Reloaded event, so
            // handlers see the swaps one at a time and in order.
            lock (watcher!)
            {
				Serilog.Log.Information("HotReloader - Reloading {Type:l} from {File:l}", typeof(T).FullName, FileName);

				// If the factory throws, readContent and lastHash already hold the new content.
				// The same failing bytes are therefore skipped until the file changes again, and
				// Instance keeps its old value.
				var newInstance = Create(content);
                loadedContent = readContent;

                var oldInstance = Instance;
                Instance = newInstance;
                
				try
                {
	                // The old instance is null or default on the first load.
	                Reloaded?.Invoke(this, newInstance!, oldInstance!);
				}
				catch (Exception n)
				{
					Serilog.Log.Error("An unhandled exception occured in Reloaded event handler", n);
					// The rethrow reaches the outer catch, which logs a second time and rethrows
					// again.
					if (throwOnError) throw;
				}
			}
		}
		catch (Exception n)
		{
			Serilog.Log.Error("HotReloader - Parse failed for {File:l}: {Error:l}", FileName, n);
			if (throwOnError) throw;
		}
	}

    /// <summary>
    /// A container start loads without throwing, so a bad file is logged instead of stopping
    /// startup.
    /// </summary>
    void IStartable.Start() => Start(false);

    public void Start(bool throwOnError)
    {
	    // Reloads only when not already watching, so a repeated Start does not re-read the file.
	    // Events are enabled after the first load has finished.
	    if (!watcher!.EnableRaisingEvents) Reload(throwOnError);
		watcher.EnableRaisingEvents = true;
	}

    /// <summary>
    /// Instance and the last hash are kept, so a later Start re-reads the file but builds only if
    /// the content differs.
    /// </summary>
    public void Stop() => watcher!.EnableRaisingEvents = false;
	
	/// <summary>
	/// Null content means the file was missing, and selects the default factory.
	/// </summary>
	T? Create(byte[]? content) => content == null ? defaultFactory() : existingFactory(content);

    /// <summary>
    /// Retries for up to ten seconds while another process holds the file, polling every 100 ms;
    /// returns null when the file is missing, and the content read last when the file stays
    /// locked, so a timeout keeps the current instance.
    /// </summary>
    byte[]? ReadFile(bool throwOnError)
    {
        var deadline = DateTime.Now.Add(readTimeout);
        
        while (DateTime.Now < deadline)
        {
            // Existence is checked on each pass, and a FileNotFoundException between that check
            // and the read also counts as missing.
            if (!File.Exists(FileName)) return null;
            try
            {
                return File.ReadAllBytes(FileName);
            }
            catch(FileNotFoundException)
            {
                return null;
            }
            catch(IOException) 
            { }
            Task.Delay(RetryDelayMs).Wait();
        }

        if (throwOnError) throw Rebex.TlsProxy.ExceptionExtensions.Report(new TimeoutException("HotReloader timed out waiting for lock release"), "HotReloader timed out waiting for lock release on {File}", new object[] { FileName });
        return readContent;
    }

    void OnFileChanged(System.Reactive.EventPattern<FileSystemEventArgs> e) => Reload(false);

	#endregion
}
