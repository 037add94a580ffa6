/*
 * Declares the abstract option classes for the command-line verbs that manage the Windows service,
 * plus the base of the tunnel verb. SvcCliOptionsBase carries the 'svc' verb, and each subclass
 * adds a second Verb attribute with Index 1 next to it, giving commands such as 'svc install' or
 * 'svc stop'. Start, stop and restart share SvcStartStopCliOptionsBase, whose Run lets a caller
 * handle all three with one call on a WindowsServiceInstaller instead of testing each type. Every
 * class is abstract; the concrete ones are the types listed by ConsoleAppVerbHandler.
 */
using System;
using Rebex.TlsProxy.Config;

using System.Runtime.Versioning;
using System.ServiceProcess;
using DasMulli.Win32.ServiceUtils;
using Rebex.TlsProxy.ConsoleApp;
using Rebex.CmdParse;
using Rebex.TlsProxy.Service.Services;

namespace Rebex.TlsProxy.Cli
{
    /// <summary>
    /// SupportedOSPlatform marks the whole svc family as Windows-only, so callers need an
    /// OperatingSystem.IsWindows guard, as ConsoleAppVerbHandler has, to use these types without
    /// platform-analyzer warnings.
    /// </summary>
    [Verb("svc", HelpText = "Install as Windows service.")]
    [SupportedOSPlatform("windows")]
    public abstract class SvcCliOptionsBase : VerbOptionsBase
    {
        protected SvcCliOptionsBase()
        {
        }
    }

    [Verb("install", Index = 1)]
    [SupportedOSPlatform("windows")]
    public abstract class SvcInstallCliOptionsBase : SvcCliOptionsBase
    {
        /// <summary>
        /// The default service account is the built-in Network Service account.
        /// </summary>
        public static readonly string DefaultSvcUser = Win32ServiceCredentials.NetworkService.UserName;

        /// <summary>
        /// Account for the service, under the short option 'su'; this class gives it no default
        /// value, unlike StartMode, so it stays null when the option is left out.
        /// </summary>
        [Option("su")]
        public string ServiceUser { get; set; }

        [Option("sp")]
        public string ServicePassword { get; set; }

        /// <summary>
        /// A newly installed service starts automatically unless another start mode is given.
        /// </summary>
        [Option("startup")]
        public ServiceStartMode StartMode { get; set; } = ServiceStartMode.Automatic;

        protected SvcInstallCliOptionsBase()
        {
        }
    }

    [Verb("uninstall", Index = 1)]
    [SupportedOSPlatform("windows")]
    public abstract class SvcUninstallCliOptionsBase : SvcCliOptionsBase
    {
        protected SvcUninstallCliOptionsBase()
        {
        }
    }

    /// <summary>
    /// Has no Verb attribute of its own, so it adds no command word; it only groups start, stop and
    /// restart under one abstract Run.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public abstract class SvcStartStopCliOptionsBase : SvcCliOptionsBase
    {
        /// <summary>
        /// Each start/stop verb forwards to one action on the handler.
        /// </summary>
        public abstract void Run(WindowsServiceInstaller handler);

        protected SvcStartStopCliOptionsBase()
        {
        }
    }

    [Verb("restart", Index = 1)]
    [SupportedOSPlatform("windows")]
    public abstract class SvcRestartCliOptionsBase : SvcStartStopCliOptionsBase
    {
        public override void Run(WindowsServiceInstaller handler)
        {
            handler.Restart();
        }

        protected SvcRestartCliOptionsBase()
        {
        }
    }

    [Verb("start", Index = 1)]
    [SupportedOSPlatform("windows")]
    public abstract class SvcStartCliOptionsBase : SvcStartStopCliOptionsBase
    {
        public override void Run(WindowsServiceInstaller handler)
        {
            handler.Start();
        }

        protected SvcStartCliOptionsBase()
        {
        }
    }

    [Verb("stop", Index = 1)]
    [SupportedOSPlatform("windows")]
    public abstract class SvcStopCliOptionsBase : SvcStartStopCliOptionsBase
    {
        public override void Run(WindowsServiceInstaller handler)
        {
            handler.Stop();
        }

        protected SvcStopCliOptionsBase()
        {
        }
    }

    /// <summary>
    /// Unlike the svc verbs, this verb has no SupportedOSPlatform attribute, so it is available on
    /// every platform.
    /// </summary>
    [Verb("tunnel")]
    public abstract class TunnelCliOptionsBase : VerbOptionsBase
    {
        /// <summary>
        /// Option names kept as public constants; changing one changes the name for every place
        /// that refers to the constant.
        /// </summary>
        public const string DHKeySizeName = "dh-key-size";
        public const string Http_X_Real_Ip_Name = "http-x-real-ip";
        public const string Http_X_Forwarded_For_Name = "http-x-forwarded-for";
        public const string Http_X_Ssl_Cert_Name = "http-x-ssl-cert";

        /// <summary>
        /// Each concrete tunnel verb supplies its own name, which also selects its manual page
        /// file.
        /// </summary>
        public abstract string TunnelCliOptionName { get; }
        /// <summary>
        /// Manual page name includes the concrete tunnel option name, e.g. "TlsProxy-tunnel-" plus
        /// that name.
        /// </summary>
        public override string ManPageFileName { get { return "TlsProxy-tunnel-" + this.TunnelCliOptionName; } }
    }
}
