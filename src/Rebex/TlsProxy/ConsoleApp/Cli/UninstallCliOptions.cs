/*
 * Declares the "uninstall" verb, which adds no options and only names its manual page.
 */
using Rebex.CmdParse;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.ConsoleApp.Cli;

[Verb("uninstall")]
public class UninstallCliOptions : VerbOptionsBase
{
    public override string ManPageFileName => "TlsProxy-uninstall";
}
