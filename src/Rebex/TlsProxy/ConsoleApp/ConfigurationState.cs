/*
 * Handles the tunnel commands against one configuration object that is given to the constructor
 * and changed in place. It can validate and append a tunnel, remove tunnels by name or by index,
 * log a list of tunnels, and print fixed-width tables to the console. Every change replaces the
 * whole Tunnels array, saves the full configuration to ProgramSettings.ConfigFilePath, logs what
 * happened and then asks the user to restart the service. Listing and the tables only read the
 * configuration. Failures in add and remove are logged, not thrown.
 */
using System.Linq;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Serilog;
using static Rebex.TlsProxy.Config.TlsProxyConfiguration;

namespace Rebex.TlsProxy.ConsoleApp;

/// <summary>
/// CLI verb handler for config-related stuff.
/// </summary>
internal class ConfigurationState
{
    /// <summary>
    /// The same instance is read and written by every method, so a change is visible to later calls
    /// on this object.
    /// </summary>
    private readonly Rebex.TlsProxy.Config.TlsProxyConfiguration configuration;

    public ConfigurationState(Rebex.TlsProxy.Config.TlsProxyConfiguration config)
    {
        configuration = config ?? throw new ArgumentNullException("config");
    }

    public void WarnServiceRestart()
    {
        Log.Information("");
        Log.Warning("Please restart the service (if installed) to apply the changes (execute '{msg:l}').", CliParser.GetCommandString(typeof(SvcRestartCliOptions)));
    }

    /// <summary>
    /// Nothing is saved unless every validation step passes. The tunnel is appended only after it
    /// has been checked on its own and against the endpoints of the existing tunnels.
    /// </summary>
    public void AddTunnel(TlsProxyConfiguration.Tunnel newTunnel)
    {
        bool hasChanged = false;
        int i;
        try
        {
            // A failure here leaves hasChanged false, so the message blames the new tunnel itself.
            TlsProxyConfigurationValidator.ValidateTunnel(newTunnel, new OptionNameFormatter(false));
            // While this flag is true, a ValidationException comes from rebuilding the existing
            // tunnels, and it is reported as a fault in the current configuration rather than in
            // the new tunnel.
            hasChanged = true;

            var tunnels = TunnelDefinitionHelper.CreateInboundDefinitions(configuration.Tunnels, false, true);
            var globalEndpoints = TunnelDefinitionHelper.MergeTunnelDefinitions(tunnels, true);
            // From here on, a ValidationException again counts as a problem with the new tunnel,
            // such as a clash with an endpoint already in use.
            hasChanged = false;
            // The new tunnel is numbered with the index it will have once appended, which is the
            // current length.
            foreach (var tunnelPair in TunnelDefinitionHelper.CreateInboundDefinitions(newTunnel, configuration.Tunnels.Length, false))
            {
                // Only existing endpoints are imported to configuration.
                if (globalEndpoints.TryGetValue(tunnelPair.InEndPoint, out var globalEndpointInfo))
                {
                    globalEndpointInfo.Add(tunnelPair);
                }
            }
        }
        catch (FluentValidation.ValidationException ex)
        {
            if (hasChanged)
            {
                Log.Error("Cannot add tunnel due to error in current configuration: " + ex.Message + ".");
            }
            else
            {
                Log.Error(ex.Message + ".");                
            }

            // The hint depends on the tunnel: a certificate hint when it needs a specific
            // certificate, otherwise a pointer to the tunnel list.
            if (TlsProxyConfigurationValidator.IsSpecificCertificateRequired(newTunnel))
            {
                Log.Information("If you don't have a certificate, you can issue a self-signed certificate (execute '{msg:l}').", CliParser.GetCommandString(typeof(CertGenCliOptions)));
            }
            else
            {
                Log.Information("Check list of tunnel definitions (execute '{msg:l}').", CliParser.GetCommandString(typeof(TunnelListCliOptions)));
            }

            return;
        }
        // The length is read before appending, so it is the zero-based number of the new entry;
        // with 3 existing tunnels the new one is logged as #3.
        i = configuration.Tunnels.Length;
        configuration.Tunnels = configuration.Tunnels.Append(newTunnel).ToArray();
        // The file is saved before the success message, so a failed save throws before anything is
        // reported as added.
        TlsProxyConfigurationFile.Save(ProgramSettings.ConfigFilePath, configuration);
        Log.Information($"Tunnel definition #{i} '{newTunnel.Name}' added.");
        WarnServiceRestart();
    }

    public void RemoveTunnelsByName(string name)
    {
        bool found = false;
        // Every tunnel with a matching name is removed, not just the first. RemoveTunnelAt shrinks the
        // array, so i is stepped back to recheck the element that moved into this slot; e.g.
        // duplicates at 1 and 2 are both deleted at index 1.
        for (int i = 0; i < configuration.Tunnels.Length; i++)
        {
            // The match is an exact, case-sensitive string comparison.
            if (configuration.Tunnels[i].Name == name)
            {
                // Each removal saves the file and prints its own restart warning. The logged index
                // is the position after earlier removals have shifted the array.
                RemoveTunnelAt(i--);
                found = true;
            }
        }

        if (!found)
        {
            Log.Error("No such tunnel definition found ('" + name + "').");
        }
    }

    public void RemoveTunnelAt(int index)
    {
        // An out-of-range index, negative or too large, only logs an error; the array and the file
        // are left unchanged.
        if (index < 0 || index >= configuration.Tunnels.Length)
        {
            Log.Error($"No such tunnel definition found (#{index}).");
        }
        else
        {
            var deletedTunnel = configuration.Tunnels[index];
            // The Where overload with an index keeps every element except the one at the given
            // position; e.g. index 1 of [A,B,C] gives [A,C].
            configuration.Tunnels = configuration.Tunnels.Where((_, e) => e != index).ToArray();
            TlsProxyConfigurationFile.Save(ProgramSettings.ConfigFilePath, configuration);
            Log.Information($"Tunnel definition #{index} '{deletedTunnel.Name}' deleted.");
            WarnServiceRestart();
        }
    }

    public void ListTunnels(bool verbose)
    {
        if (configuration.Tunnels.Length == 0)
        {
            Log.Information("No tunnels defined.");
        }
        else
        {
            for (int i = 0; i < configuration.Tunnels.Length; i++)
            {
                var tunnel = configuration.Tunnels[i];
                var serverNames = GetServerNames(tunnel);
                var certificateName = GetCertificateName(tunnel);

                Log.Information($"Tunnel #{i}: '{tunnel.Name}'");
                // A null inbound address is printed as an empty string, e.g. ":443". The :l format
                // writes the address without quotes.
                Log.Information($" *  IN: {{address:l}}:{tunnel.In.PortValue} ({tunnel.In.Protocol}{GetTlsVersionsSuffix(tunnel.In)})", tunnel.In.Address ?? "");
                Log.Information($" * OUT: {{address:l}}:{tunnel.Out.PortValue} ({tunnel.Out.Protocol}{GetTlsVersionsSuffix(tunnel.Out)})", tunnel.Out.Address);
                if (verbose)
                {
                    // Unset options are printed with the values shown here: null SniPreserve as
                    // true, and null HTTP header flags as false.
                    Log.Information($" * Server-names: '{serverNames}', SNI-preserve: {tunnel.SniPreserve ?? true}, SNI-override: '{tunnel.SniOverride}'");
                    Log.Information($" * Certificate: '{certificateName}', DH-key-size: '{tunnel.DHKeySize}', Idle-timeout: {tunnel.IdleTimeout}");
                    Log.Information($" * HTTP-Host-override: '{tunnel.HttpHostOverride}', HTTP-X-Real-IP: {tunnel.Http_X_Real_Ip ?? false}, HTTP-X-Forwarded-For: {tunnel.Http_X_Forwarded_For ?? false}");
                }
                else
                {
                    // In short mode, empty or whitespace-only names are dropped, because the
                    // helpers below turn them into "".
                    if (serverNames != "") Log.Information(" * Server-names: " + serverNames);
                    if (certificateName != "") Log.Information(" * Certificate: " + certificateName);
                }
            }
        }
    }

    private string GetServerNames(TlsProxyConfiguration.Tunnel tunnel)
    {
        // Whitespace-only values become "" too, so callers only need to test for an empty string.
        if (string.IsNullOrWhiteSpace(tunnel.ServerNames))
            return "";
        else
            return tunnel.ServerNames;
    }

    private string GetCertificateName(TlsProxyConfiguration.Tunnel tunnel)
    {
        if (string.IsNullOrWhiteSpace(tunnel.Certificate))
            return "";
        else
            return tunnel.Certificate;
    }

    private string GetTlsVersionsSuffix(TlsProxyConfiguration.Endpoint ep)
    {
        // Only encrypted protocols get a TLS-version suffix; plain endpoints print just the
        // protocol.
        if (ProtocolExtensions.IsEncrypted(ep.Protocol))
        {
            return " - " + ProtocolExtensions.TlsVersionsToString(ep.TlsVersions, ", ");
        }
        else
        {
            return "";
        }
    }

    public void PrintTunnelTable80()
    {
        // The three columns are 16+21+39 wide; with 4 bars that is exactly 80 characters.
        string headerLine = "+----------------+---------------------+---------------------------------------+";
        string header = "|Tunnel          |IN                   |OUT                                    |";
        Console.WriteLine(headerLine);
        Console.WriteLine(header);
        Console.WriteLine(headerLine);
        foreach (TlsProxyConfiguration.Tunnel t in configuration.Tunnels)
        {
            Console.WriteLine("|{0}|{1}|{2}|", PadColumn(t.Name, 16), FormatEndpoint(t.In, 21), FormatEndpoint(t.Out, 39));
        }
        Console.WriteLine(headerLine);
    }

    public void PrintTunnelTable120()
    {
        // Columns 20+40+56 plus 4 bars make 120 characters.
        string headerLine = "+--------------------+----------------------------------------+--------------------------------------------------------+";
        string header = "|Tunnel              |IN                                      |OUT                                                     |";
        Console.WriteLine(headerLine);
        Console.WriteLine(header);
        Console.WriteLine(headerLine);
        foreach (TlsProxyConfiguration.Tunnel t in configuration.Tunnels)
        {
            Console.WriteLine("|{0}|{1}|{2}|", PadColumn(t.Name, 20), FormatEndpoint(t.In, 40), FormatEndpoint(t.Out, 56));
        }
        Console.WriteLine(headerLine);
    }

    public void PrintTunnelTable160()
    {
        // Columns 30+58+68 plus 4 bars make 160 characters.
        string headerLine = "+------------------------------+----------------------------------------------------------+--------------------------------------------------------------------+";
        string header = "|Tunnel                        |IN                                                        |OUT                                                                 |";

        Console.WriteLine(headerLine);
        Console.WriteLine(header);
        Console.WriteLine(headerLine);
        foreach (TlsProxyConfiguration.Tunnel t in configuration.Tunnels)
        {
            Console.WriteLine("|{0}|{1}|{2}|", PadColumn(t.Name, 30), FormatEndpoint(t.In, 58), FormatEndpoint(t.Out, 68));
        }
        Console.WriteLine(headerLine);
    }

    private static string FormatEndpoint(TlsProxyConfiguration.Endpoint ep, int width)
    {
        string address = ep.Address;
        int port = ep.Port;
        string tlsVersions = ProtocolExtensions.TlsVersionsToString(ep.TlsVersions, ",");
        bool narrow = width < 40;
        string protoPrefix = narrow ? "" : " ";
        string text;

        switch (ep.Protocol)
        {
            case Protocol.Plain:
                text = $"{address}:{port}";
                break;
            case Protocol.HTTP:
                text = $"(HTTP){protoPrefix}{address}:{port}";
                break;
            case Protocol.TLS:
                text = $"({tlsVersions}){protoPrefix}{address}:{port}";
                break;
            case Protocol.HTTPS:
                text = $"(HTTPS:{tlsVersions}){protoPrefix}{address}:{port}";
                break;
            case Protocol.SMTPE:
                text = $"(SMTPE:{tlsVersions}){protoPrefix}{address}:{port}";
                break;
            default:
                // Any protocol not listed above throws instead of printing a row, which stops the
                // rest of the table.
                throw new ArgumentOutOfRangeException("type");
        }

        return PadColumn(text, width);
    }

    private static string FormatColumn(object arg, int column)
    {
        return PadColumn(arg.ToString(), column);
    }

    /// <summary>
    /// The result is always exactly column characters. Null gives blanks, and longer text is cut to
    /// column-2 characters plus ".."; e.g. a 20-character name in width 16 keeps 14 characters and
    /// then "..".
    /// </summary>
    private static string PadColumn(string? columnContent, int column)
    {
        if (columnContent == null)
            return new string(' ', column);
        else if (columnContent.Length > column)
            return columnContent.Substring(0, column - 2) + "..";
        else
            return columnContent.PadRight(column);
    }
}
