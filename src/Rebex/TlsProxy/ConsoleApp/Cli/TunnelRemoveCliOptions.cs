using Rebex.CmdParse;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.ConsoleApp.Cli;

/// <summary>
/// Removes the tunnels of a name, or the one tunnel at an index of the list.
/// </summary>
[Verb("remove", Index = 1)]
public class TunnelRemoveCliOptions : TunnelCliOptionsBase
{
    public override string TunnelCliOptionName => "remove";

    [Option('n', "name", Required = false)]
    public string? Name { get; set; }

    [Option("index", Required = false)]
    public int? Index { get; set; }
}
