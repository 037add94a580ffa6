/*
 * Declares the option classes for the TLS proxy console program's commands, mostly one class per
 * verb, whose properties a command-line parser fills from Option-marked switches and Value-marked
 * positional arguments. Most classes derive from VerbOptionsBase and override ManPageFileName with
 * a fixed page name, while DefaultCliOptions and IssueLicenseCliOptions return null. The trial,
 * free and pro issue classes inherit the required key, output and version options from
 * IssueLicenseCliOptions, share the index-0 verb and differ only at index 1. The svc classes
 * derive from per-command base types and add just a page name.
 */
using System;
using System.Security;
using Rebex;
using Rebex.CmdParse;
using Rebex.Net;
using Rebex.TlsProxy;
using System.Globalization;
using Serilog;

#nullable enable

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    [Verb("certinfo")]
    public class CertInfoCliOptions : Rebex.TlsProxy.Cli.VerbOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-certinfo"; } }

        /// <summary>
        /// Positional argument at index 0 that must be supplied.
        /// </summary>
        [Value("uri", 0, Required = true)]
        public string Uri { get; set; }
    }
}

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// Has no Verb attribute, unlike the other classes here that do not derive from an svc base; it
    /// holds only the license and version switches.
    /// </summary>
    public class DefaultCliOptions : Rebex.TlsProxy.Cli.VerbOptionsBase
    {
        [Option("license", Required = false)]
        public bool ShowLicense { get; set; }

        [Option("version", Required = false)]
        public bool ShowVersion { get; set; }

        public override string ManPageFileName
        {
            get
            {
                return null;
            }
        }
    }

}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    [Verb("install")]
    public class InstallCliOptions : Rebex.TlsProxy.Cli.VerbOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-install"; } }
    }
}

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// Shares the index-0 verb "__issue" with the free and pro classes, so the index-1 verb picks
    /// this class; it adds a required ValidUntil to the inherited license options.
    /// </summary>
    [Verb("__issue", Index = 0)]
    [Verb("trial", Index = 1)]
    public class IssueTrialCliOptions : IssueLicenseCliOptions
    {
        [Option("validUntil", Required = true)]
        public DateTime ValidUntil { get; set; }
    }
}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// Has no Verb attribute itself; it supplies the required key file, output path and version
    /// options to the trial, free and pro classes that derive from it.
    /// </summary>
    public class IssueLicenseCliOptions : Rebex.TlsProxy.Cli.VerbOptionsBase
    {
        [Option("key", Required = true)]
        public string MasterKeyFile { get; set; }

        [Option("output", Required = true)]
        public string Output { get; set; }

        [Option("version", Required = true)]
        public Version Version { get; set; }

        public override string ManPageFileName
        {
            get
            {
                return null;
            }
        }
    }

}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// Adds nothing to the inherited options; only its index-1 verb tells it apart from the trial
    /// and pro classes.
    /// </summary>
    [Verb("__issue", Index = 0)]
    [Verb("free", Index = 1)]
    public class IssueFreeCliOptions : IssueLicenseCliOptions
    {
    }
}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    [Verb("__issue", Index = 0)]
    [Verb("pro", Index = 1)]
    public class IssueProCliOptions : IssueLicenseCliOptions
    {
        [Option("company", Required = true)]
        public string Company { get; set; }

        [Option("email", Required = true)]
        public string Email { get; set; }

        /// <summary>
        /// Exposes EndOfSupport as text in exact yyyy-MM-dd form using the invariant culture. The
        /// getter returns null while EndOfSupport is unset, and setting null clears it. Text in any
        /// other layout makes DateTime.ParseExact throw a FormatException.
        /// </summary>
        [Option("endOfSupport", Required = false)]
        public string EndOfSupportString
        {
            get { return EndOfSupport?.ToString("yyyy-MM-dd"); }
            set { EndOfSupport = value != null ? DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null; }
        }
        /// <summary>
        /// Carries no Option attribute, so it is filled only through EndOfSupportString.
        /// </summary>
        public DateTime? EndOfSupport { get; set; }

        /// <summary>
        /// Required count parsed as an int.
        /// </summary>
        [Option("machines", Required = true)]
        public int Machines { get; set; }
    }
}

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    [Verb("run")]
    public class RunCliOptions : Rebex.TlsProxy.Cli.VerbOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-run"; } }
    }

}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    public class SvcInstallCliOptions : Rebex.TlsProxy.Cli.SvcInstallCliOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-svc-install"; } }
    }

}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    public class SvcRestartCliOptions : Rebex.TlsProxy.Cli.SvcRestartCliOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-svc-restart"; } }
    }

}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    public class SvcStartCliOptions : Rebex.TlsProxy.Cli.SvcStartCliOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-svc-start"; } }
    }

}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    public class SvcStopCliOptions : Rebex.TlsProxy.Cli.SvcStopCliOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-svc-stop"; } }
    }

}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    public class SvcUninstallCliOptions : Rebex.TlsProxy.Cli.SvcUninstallCliOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-svc-uninstall"; } }
    }
}
namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    [Verb("tlsinfo")]
    public class TlsInfoCliOptions : Rebex.TlsProxy.Cli.VerbOptionsBase
    {
        public override string ManPageFileName { get { return "TlsProxy-tlsinfo"; } }
    }
}
