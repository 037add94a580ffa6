/*
 * Listens on one TCP socket per tunnel group, accepts connections and runs each one as a Tunnel
 * until stopped. Start creates a CancellationTokenSource under syncRoot and wraps its token in one
 * NestedCancellationToken, which every listener, accept callback and tunnel of that run shares. It
 * then binds the listeners and may schedule the periodic certificate reloader. Each accepted
 * socket is IP-filtered, wrapped in a Tunnel and registered in the tunnels dictionary, and
 * TunnelDisposing, handed to each Tunnel, removes entries. Stop and Dispose cancel under the lock,
 * then StopCore closes listeners and tunnels with timeouts and clears the source, which leaves a
 * stopped proxy able to start again.
 */
using Rebex.Security.Cryptography;
using Rebex.TlsProxy.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Rebex.TlsProxy.Core
{
    /// <summary>
    /// TLS Proxy implementation.
    /// </summary>
    /// <remarks>
    /// Creates a <see cref="Socket"/> and <see cref="Tunnel"/> for each proxy tunnel definition (see <see cref="TunnelGroup"/>).
    /// </remarks>
    public sealed class Proxy : IDisposable, IProxyTunnelRegistry
    {
        /// <summary>
        /// Which message is used depends on cancellationTokenSource: null means not running, and a
        /// cancelled source means a stop is still in progress.
        /// </summary>
        private const string AlreadyRunningMessage = "TLS Proxy is already running.";
        private const string NotRunningMessage = "TLS Proxy is not running.";
        private const string StoppingMessage = "TLS Proxy is currently being stopped.";

        /// <summary>
        /// int.MaxValue is passed as the listen backlog, so the operating system's own cap sets the
        /// effective queue length.
        /// </summary>
        private const int BackLog = int.MaxValue;

        /// <summary>
        /// Guards cancellationTokenSource, disposed and changes to tunnels; listeningSockets is
        /// locked on itself instead.
        /// </summary>
        private readonly object syncRoot;
        private readonly IProxySettings settings;
        private readonly IEnumerable<TunnelGroup> tunnelConfigurations;
        /// <summary>
        /// One listening socket per tunnel group, keyed by the group's Id.
        /// </summary>
        private readonly Dictionary<int, Socket> listeningSockets;
        private readonly Dictionary<int, Tunnel> tunnels;
        private readonly IIPFilter ipFilter;
        private readonly ILog log;
        private readonly IAccessLog accessLog;

        /// <summary>
        /// Non-null from Start until StopCore's finally block; while non-null, its cancellation
        /// state tells running from stopping.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private bool disposed;

        /// <summary>
        /// Deadline in Environment.TickCount64 milliseconds after which the next accepted
        /// connection forces a collection; Interlocked is used because accept callbacks run
        /// concurrently.
        /// </summary>
        private long garbageCollectionTimeout;

        /// <summary>
        /// Returns <b>true</b> if Proxy is running.
        /// </summary>
        public bool IsRunning => cancellationTokenSource != null;

        /// <summary>
        /// Returns a number of listening sockets.
        /// </summary>
        public int ListeningSockets => listeningSockets.Count;

        /// <summary>
        /// Returns a copy of the currently active tunnels, taken under the lock.
        /// </summary>
        public IReadOnlyCollection<Tunnel> Tunnels => ((IProxyTunnelRegistry)this).GetCurrentTunnels();

        /// <summary>
        /// Invoked when a new tunnel has been registered.
        /// </summary>
        public Action<Tunnel> TunnelCreated { get; set; }

        /// <summary>
        /// TLS Proxy constructor.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <param name="ipFilter">IP Filter.</param>
        /// <param name="log">Log.</param>
        /// <param name="accessLog">Access log</param>
        /// <param name="bindings">Tunnel configurations.</param>
        public Proxy(IProxySettings settings, IIPFilter ipFilter, ILog log, IAccessLog accessLog, IEnumerable<TunnelGroup> bindings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.ipFilter = ipFilter ?? throw new ArgumentNullException(nameof(ipFilter));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.accessLog = accessLog ?? throw new ArgumentNullException(nameof(accessLog));
            this.tunnelConfigurations = bindings ?? throw new ArgumentNullException(nameof(bindings));

            syncRoot = new object();
            listeningSockets = new Dictionary<int, Socket>();
            tunnels = new Dictionary<int, Tunnel>();

            garbageCollectionTimeout = NextGarbageCollectionTimeout(Environment.TickCount64); // calculate time to start forcing garbage collection
        }

        void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(GetType().Name);
        }

        /// <summary>
        /// Starts TLS proxy in new background thread.
        /// </summary>
        /// <exception cref="InvalidOperationException">Proxy is already running or currently being stopped.</exception>
        public void Start()
        {
            Log(LogLevel.Notice, "Starting proxy (v{0}).", RuntimeInformation.ProductVersion);

            // register post-quantum algorithms; ref: https://learn.microsoft.com/en-us/dotnet/standard/security/how-to-use-pq-crypto
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Build < 26200) // Windows 11 25H2
            {
                // On non-Windows platforms and on older Windows builds, the ML-KEM and ML-DSA
                // factories are registered with AsymmetricKeyAlgorithm before any listener starts.
                AsymmetricKeyAlgorithm.Register(MLKem.Create);
                AsymmetricKeyAlgorithm.Register(MLDsa.Create);
            }

            NestedCancellationToken cancellationToken;

            // The check and the assignment share the lock so two concurrent Start calls cannot
            // both create a source.
            lock (syncRoot)
            {
                ThrowIfDisposed();

                var cts = cancellationTokenSource;

                if (cts != null)
                {
                    throw new InvalidOperationException(cts.IsCancellationRequested ? StoppingMessage : AlreadyRunningMessage);
                }

                cancellationTokenSource = new CancellationTokenSource();
            }

            // This single token is shared by every listener, accept callback and tunnel started in
            // this run.
            cancellationToken = new NestedCancellationToken(cancellationTokenSource.Token);

            // Bind and listen failures are caught and logged inside StartNewTunnel, so Start goes
            // on with the remaining groups.
            foreach (var tunnel in tunnelConfigurations)
            {
                StartNewTunnel(tunnel, cancellationToken);
            }

            Log(LogLevel.Notice, "Proxy started.");

            // start a reloader
            if (settings.Global.CertificatesReloadSeconds > 0)
            {
                // Errors raised by the shared PeriodicCallback are routed to ReloaderError so they
                // reach the proxy log.
                PeriodicCallback.Instance.OnError = ReloaderError;

                // Example: CertificatesReloadMinutes 5 gives 300 seconds, a five-minute interval.
                var interval = TimeSpan.FromSeconds(settings.Global.CertificatesReloadSeconds);
                PeriodicCallback.Instance.Start(interval, false, true);

                Log(LogLevel.Info, "Certificate reloader scheduled for {0}.", interval);
            }
        }

        /// <summary>
        /// Stops TLS Proxy.
        /// </summary>
        /// <exception cref="InvalidOperationException">Proxy is not running or currently being stopped.</exception>
        public void Stop()
        {
            // Only one caller can pass these checks and cancel; StopCore then runs outside the
            // lock because it may block for up to StopTimeout.
            lock (syncRoot)
            {
                ThrowIfDisposed();

                var cts = cancellationTokenSource;

                if (cts == null)
                {
                    throw new InvalidOperationException(NotRunningMessage);
                }
                else if (cts.IsCancellationRequested)
                {
                    throw new InvalidOperationException(StoppingMessage);
                }

                // Cancelling before StopCore makes the accept callbacks, AddTunnel and
                // TunnelDisposing see IsCanceled and leave the collections that StopAsync is about
                // to tear down.
                cts.Cancel();
            }

            StopCore();
        }

        /// <summary>
        /// Stops TLS Proxy.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                // Repeated Dispose calls return here.
                if (disposed) return;

                disposed = true;

                // Request background work to stop. If Stop() already ran this is
                // a no-op. If it was never called we cancel now so nothing runs on
                // partially-torn-down state.
                var cts = cancellationTokenSource;
                // If the proxy never started, or Stop already cancelled it, Dispose only sets the
                // flag and skips StopCore.
                if (cts == null || cts.IsCancellationRequested) return;

                cts.Cancel();
            }

            StopCore();
        }

        /// <summary>
        /// Blocks on StopAsync for up to settings.StopTimeout (30 seconds by default); a timeout or
        /// exception is logged, not thrown.
        /// </summary>
        private void StopCore()
        {
            try
            {
                var task = StopAsync();

                var success = task.Wait(settings.StopTimeout);

                if (!success)
                {
                    Log(LogLevel.Error, "Unable to stop proxy (timeout={0}s).", (int)settings.StopTimeout.TotalSeconds);
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, "An error occurred while stopping proxy: {0}", ex.GetMessage());
            }
            finally
            {
                // Cleared even after a timeout, while StopAsync may still be closing tunnels in
                // the background, so IsRunning turns false and Start is allowed again.
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Shuts down in order: the reloader first, then the listeners so no new connections
        /// arrive, then all tunnels.
        /// </summary>
        async Task StopAsync()
        {
            try
            {
                Log(LogLevel.Notice, "Stopping proxy.");

                // stop a reloader
                try
                {
                    // Exceptions from stopping the reloader are swallowed so listeners and tunnels
                    // are still shut down.
                    PeriodicCallback.Instance.Stop();
                }
                catch
                {
                    // ignore
                }

                // cancel accepting connections
                lock (listeningSockets)
                {
                    // StartNewTunnel registers sockets under this same lock after checking
                    // cancellation, so no socket can slip in between closing and clearing.
                    foreach (var listeningSocket in listeningSockets.Values)
                    {
                        // ReSharper disable once EmptyGeneralCatchClause
                        try
                        {
                            // Closing a listener completes its pending BeginAccept, whose
                            // EndAccept then throws; the callback stays silent because the token
                            // is already cancelled.
                            listeningSocket.Close();
                        }
                        catch
                        {
                        }
                    }

                    listeningSockets.Clear();
                }

                // cancel all tunnels                
                try
                {
                    // Closes all tunnels concurrently, each bounded by TunnelCloseTimeout (5
                    // seconds by default); failures are swallowed so cleanup continues.
                    await Task.WhenAll(tunnels.Select(CloseTunnelAsync)).ConfigureAwait(false);
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch
                {
                    // just in case
                }

                // no has to be here, Wait(timeout) might have timed out and CloseAsync(tunnel) might still
                // be running, so clean dictionary once all tasks are complete
                tunnels.Clear();
            }
            finally
            {
                Log(LogLevel.Notice, "Proxy stopped.");
            }
        }

        /// <summary>
        /// Creates, binds and starts the listening socket for one group, then arms its first
        /// asynchronous accept.
        /// </summary>
        private void StartNewTunnel(TunnelGroup configuration, NestedCancellationToken cancellationToken)
        {
            // A group flagged as inconsistent gets no socket, only a warning.
            if (configuration.InconsistentDefinitions)
            {
                Log(LogLevel.Warning, configuration, "Ignoring tunnel definition due to misconfiguration.");
                return;
            }

            Socket socket;

            // Sharing this lock with StopAsync's cleanup means a socket is either registered
            // before StopAsync closes them all or never created.
            lock (listeningSockets)
            {
                // avoid starting a new socket if cancelation has been requested
                if (cancellationToken.IsCanceled)
                {
                    return;
                }

                if (!configuration.Activated)
                {
                    // load certificates if not loaded yet
                    configuration.Activate();
                }

                // The socket's address family follows the configured endpoint, so IPv4 and IPv6
                // addresses both work.
                socket = new Socket(configuration.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                listeningSockets.Add(configuration.Id, socket);
            }

            try
            {
                socket.Bind(configuration.Address);

                accessLog.NewListener(0, configuration.Address.Address, "Listening", configuration.MemberLogString);

                Log(LogLevel.Info, configuration, $"Listening at {configuration.Address} (forwarding to {configuration.TargetsString}) ...");

                if (!string.IsNullOrEmpty(configuration.ServerNames))
                {
                    Log(LogLevel.Info, configuration, "Accepting server names: " + configuration.ServerNames + ".");
                }

                // For each definition in the group, logs the subject names of the server
                // certificate on encrypted inbound protocols and of the client certificate on
                // encrypted outbound protocols.
                foreach (var d in configuration)
                {
                    if (d.InProtocol.IsEncrypted() && d.ServerCertificate is not null) Log(LogLevel.Info, configuration, "Using certificate " + d.ServerCertificate.Chain.LeafCertificate.GetSubjectName() + ".");
                    if (d.OutProtocol.IsEncrypted() && d.ClientCertificate is not null) Log(LogLevel.Info, configuration, "Using client certificate " + d.ClientCertificate.Chain.LeafCertificate.GetSubjectName() + ".");
                }

                // start listening and process incoming connections
                socket.Listen(BackLog);
                var callback = AcceptConnectionCallbackFactory(socket, configuration, cancellationToken);

                // Only one accept is pending per listener at a time; the callback re-arms it after
                // each completion.
                socket.BeginAccept(callback, null);
            }
            catch (Exception ex)
            {
                // Failures after cancellation are expected while StopAsync closes sockets, so they
                // are not logged.
                if (!cancellationToken.IsCanceled)
                {
                    Log(LogLevel.Error, configuration, $"Cannot start listener at {configuration.Address} due to {ex}");
                }

                // remove from listeningSockets, but only if cancellation request was not invoked to avoid InvalidOperationException in Stop() function
                lock (listeningSockets)
                {
                    // After cancellation the entry stays, and StopAsync closes this socket along
                    // with the others, so returning here does not leak it.
                    if (cancellationToken.IsCanceled) return;
                    listeningSockets.Remove(configuration.Id);
                }

                // ReSharper disable once EmptyGeneralCatchClause
                try
                {
                    socket.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The delegate captures its own variable, which lets its finally block pass the same
        /// callback to BeginAccept for the next connection.
        /// </summary>
        private AsyncCallback AcceptConnectionCallbackFactory(Socket listener, TunnelGroup configuration, NestedCancellationToken cancellationToken)
        {
            AsyncCallback callback = null;

            callback = delegate (IAsyncResult ar)
            {
                Socket serverSocket = null;

                try
                {
                    serverSocket = listener.EndAccept(ar);
                }
                catch (Exception ex)
                {
                    if (!cancellationToken.IsCanceled)
                    {
                        Log(LogLevel.Error, configuration, $"Cannot accept connection due to {ex}");
                    }

                    // A failed accept drops only that attempt; the finally block still re-arms the
                    // listener unless cancellation was requested.
                    return;
                }
                finally
                {
                    // Re-arming happens before the new connection is processed, so further clients
                    // are accepted while NewConnectionAsync runs.
                    if (!cancellationToken.IsCanceled)
                    {
                        listener.BeginAccept(callback, null);
                    }
                }

                // NewConnectionAsync is not awaited; the continuation only logs the task when it
                // ends faulted, for example from the cleanup in its finally block.
                NewConnectionAsync(serverSocket, configuration, cancellationToken).ContinueWith(ContinuationFactory(configuration));
            };

            return callback;
        }

        private Action<Task> ContinuationFactory(TunnelGroup configuration)
        {
            return delegate (Task task) {
                if (task.IsFaulted) Log(LogLevel.Error, configuration, "Start tunnel failed with {0}", task.Exception.GetMessage());
            };
        }

        /// <summary>
        /// Handles one accepted socket: an optional forced collection, the IP filter, tunnel
        /// creation and registration, then Start. Unless Start returned true, the finally block
        /// closes the tunnel, or the bare socket when no tunnel was built.
        /// </summary>
        async Task NewConnectionAsync(Socket serverSocket, TunnelGroup configuration, NestedCancellationToken cancellationToken)
        {
            Tunnel tunnel = null;
            bool started = false;

            try
            {
                // Runs for every accepted connection, but collects only after the GC timeout has
                // elapsed.
                ForceGarbageCollection();

                // The as cast yields null for a non-IP endpoint, and the filter is then asked
                // about a null address.
                var clientIpEndPoint = serverSocket.RemoteEndPoint as IPEndPoint;

                // blocked by Allow/Deny - ie. by DenyFrom/AllowFrom directives
                if (!ipFilter.IsAllowed(clientIpEndPoint?.Address))
                {
                    accessLog.Request(0, clientIpEndPoint?.Address, "Blocked", configuration.MemberLogString);
                    Log(LogLevel.Warning, configuration, "Connection from {0} on {1} blocked by IP filtering rules.", serverSocket.RemoteEndPoint, serverSocket.LocalEndPoint);
                    return;
                }

                // Each connection gets fresh tunnel settings, with this proxy passed as the
                // registry.
                var tunnelSettings = settings.TunnelSettingsFactory(this);

                // TunnelDisposing is handed to the tunnel so an entry can be dropped from tunnels
                // while the proxy is running.
                tunnel = new Tunnel(settings, tunnelSettings, serverSocket, configuration, log, accessLog, TunnelDisposing, cancellationToken);

                accessLog.NewConnection(tunnel.Id, clientIpEndPoint?.Address, "Accepted", configuration.MemberLogString);

                tunnel.Log(LogLevel.Info, "Connection from {0} accepted on {1}.", serverSocket.RemoteEndPoint, serverSocket.LocalEndPoint);

                // If cancellation arrives between creation and registration, the tunnel is not
                // registered and the finally block closes it.
                if (!AddTunnel(tunnel, cancellationToken))
                {
                    return;
                }

                // started stays false when Start throws or returns false, and both cases end in
                // the cleanup below.
                started = await tunnel.Start().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCanceled)
                {
                    if (tunnel != null) tunnel.LogError(ex, "Cannot start tunnel due to");
                    else Log(LogLevel.Error, configuration, $"Cannot start tunnel due to {ex.GetMessage()}");
                }
            }
            // do cleanup of unmanaged resources early when the tunnel has not been started; before GC runs finalizer
            finally
            {
                if (!started)
                {
                    if (tunnel != null)
                    {
                        // Once a tunnel exists, cleanup goes through its CloseAsync; the socket is
                        // closed directly only when the filter blocked the client or creation
                        // failed.
                        await tunnel.CloseAsync(null).ConfigureAwait(false);
                    }
                    else
                    {
                        serverSocket.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Double-checked: the outer test skips the lock once stopping, and the inner test makes
        /// the check and Add atomic against Stop, which cancels under the same lock. TunnelCreated
        /// is also invoked while the lock is held.
        /// </summary>
        private bool AddTunnel(Tunnel tunnel, NestedCancellationToken cancellationToken)
        {
            if (!cancellationToken.IsCanceled)
            {
                lock (syncRoot)
                {
                    if (!cancellationToken.IsCanceled)
                    {
                        tunnels.Add(tunnel.Id, tunnel);
                        TunnelCreated?.Invoke(tunnel);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// After cancellation, removals are skipped: StopAsync enumerates tunnels and clears it
        /// afterwards, so entries are left untouched during that enumeration.
        /// </summary>
        private void TunnelDisposing(int id, NestedCancellationToken cancellationToken)
        {
            if (!cancellationToken.IsCanceled)
            {
                lock (syncRoot)
                {
                    if (!cancellationToken.IsCanceled)
                    {
                        tunnels.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while tunnels keeps changing.
        /// </summary>
        List<Tunnel> IProxyTunnelRegistry.GetCurrentTunnels()
        {
            lock (syncRoot)
            {
                return new List<Tunnel>(tunnels.Values);
            }
        }

        // By default, the garbage collection is only do when memory is required, but the GC will not run in some environment.
        // For example, if TLS Proxy runs inside Docker container, the docker limit the memory size, but GC does not know the limit. 
        // So, when a new connection is accepted, this method checking time when last GC is probably run, and if it is probably too long ago, 
        // this method manually executes garbage collection to reclaim some memory.
        void ForceGarbageCollection()
        {
            // A timeout of zero or below, including an unset one, turns forced collection off.
            if (settings.Global.GarbageCollectionTimeout <= 0) return;

            var timeout = Interlocked.Read(ref garbageCollectionTimeout);
            var now = Environment.TickCount64;

            // Example: with a 60-second timeout and a deadline of 1,060,000 ms, a connection at
            // 1,070,000 moves the deadline to 1,130,000 and collects.
            if (now > timeout)
            {
                var next = NextGarbageCollectionTimeout(now); // recalculate timeout for automatic garbage collection

                // CompareExchange lets only the thread that moves the deadline call GC.Collect;
                // concurrent connections that lose the race skip it.
                if (Interlocked.CompareExchange(ref garbageCollectionTimeout, next, timeout) == timeout) GC.Collect();
            }
        }

        /// <summary>
        /// Seconds are converted to milliseconds to match TickCount64, and 1000L keeps the
        /// multiplication in long.
        /// </summary>
        long NextGarbageCollectionTimeout(long now) => now + settings.Global.GarbageCollectionTimeout * 1000L;

        private Task CloseTunnelAsync(KeyValuePair<int, Tunnel> entry) => entry.Value.CloseAsync(settings.TunnelCloseTimeout);

        #region Logging

        /// <summary>
        /// Each overload checks log.Level before formatting, so suppressed messages cost no string
        /// work; the tunnel-group variants prefix "Tunnel[MemberLogString]: ", and the object arg0
        /// forms need no params array.
        /// </summary>
        void Log(LogLevel level, TunnelGroup forwarding, string message, params object[] args)
        {
            if (log != null && level >= log.Level)
            {
                Log(log, level, "Tunnel[" + forwarding.MemberLogString + "]: " + string.Format(message, args));
            }
        }

        void Log(LogLevel level, TunnelGroup forwarding, string message, object arg0)
        {
            if (log != null && level >= log.Level)
            {
                Log(log, level, "Tunnel[" + forwarding.MemberLogString + "]: " + string.Format(message, arg0));
            }
        }

        void Log(LogLevel level, TunnelGroup forwarding, string message)
        {
            if (log != null && level >= log.Level)
            {
                Log(log, level, "Tunnel[" + forwarding.MemberLogString + "]: " + message);
            }
        }

        void Log(LogLevel level, string message, params object[] args)
        {
            if (log != null && level >= log.Level)
            {
                Log(log, level, string.Format(message, args));
            }
        }

        void Log(LogLevel level, string message, object arg0)
        {
            if (log != null && level >= log.Level)
            {
                Log(log, level, string.Format(message, arg0));
            }
        }

        void Log(LogLevel level, string message)
        {
            if (log != null && level >= log.Level)
            {
                Log(log, level, message);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void Log(ILog log, LogLevel level, string message)
        {
            // The 0 and "INFO" arguments are the same for every message; only level and text vary.
            log.Log(level, typeof(Proxy), 0, "INFO", message);
        }

        /// <summary>
        /// Assigned to PeriodicCallback.OnError in Start, so certificate reload failures appear in
        /// the proxy log at Error level.
        /// </summary>
        void ReloaderError(Exception exception)
        {
            Log(LogLevel.Error, "An error occurred while reloading certificates: {0}", exception.GetMessage());
        }

        #endregion
    }
}
