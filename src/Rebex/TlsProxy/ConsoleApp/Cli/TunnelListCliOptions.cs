using Rebex.CmdParse;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.ConsoleApp.Cli;

/// <summary>
/// Lists the tunnels of the configuration; --verbose adds the details of each.
/// </summary>
[Verb("list", Index = 1)]
public class TunnelListCliOptions : TunnelCliOptionsBase
{
    public override string TunnelCliOptionName => "list";
}
