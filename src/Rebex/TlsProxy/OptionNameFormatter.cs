/*
 * Turns a setting's property name into the name users type. A constructor flag chooses once
 * between a dashed command-line option and a camel-case config-file key. Four names containing
 * acronyms or underscores are mapped by hand, and all other names go through the generic
 * conversions. One StringBuilder is cleared and reused on each dash-case call.
 */
using System.Text;
using Rebex.TlsProxy.Config;

namespace Rebex.TlsProxy;

public class OptionNameFormatter : INameProvider
{
    readonly bool commandLine;
    readonly StringBuilder? builder;

    public OptionNameFormatter(bool configFile)
    {
        commandLine = !configFile;
        builder = new StringBuilder();
    }

    /// <summary>
    /// Gives the word that goes with a name in messages: "option" for the command line and "key"
    /// for the config file.
    /// </summary>
    public string SettingKind => commandLine ? "option" : "key";

    public string GetName(string name)
    {
        switch (name)
        {
            case "DHKeySize":
                return commandLine ? "--dh-key-size" : "dhKeySize";
                
            case "Http_X_Real_Ip":
                return commandLine ? "--http-x-real-ip" : "httpXRealIp";
            case "Http_X_Forwarded_For":
                return commandLine ? "--http-x-forwarded-for" : "httpXForwardedFor";
            case "Http_X_Ssl_Cert":
                return commandLine ? "--http-x-ssl-cert" : "httpXSslCert";
            
            default:
                return commandLine ? ToDashCase(name) : ToCamelCase(name);
        }
    }
    
    /// <summary>
    /// Each capital after the first gets a dash before it and is lowered, so "MaxConnections" gives
    /// "--max-connections". Runs of capitals split letter by letter, so "DHKeySize" would give
    /// "--d-h-key-size", which is why it is mapped by hand.
    /// </summary>
    string ToDashCase(string name)
    {
        builder!.Length = 0;
        builder.Append("--");
        for (var i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name, i))
            {
                if (i > 0) builder.Append('-');
                builder.Append(name[i].ToString().ToLowerInvariant());
            }
            else
            {
                builder.Append(name[i]);
            }
        }
        return builder.ToString();
    }

    string ToCamelCase(string name)
    {
        // Only the first character is lowered, so "DHKeySize" would give "dHKeySize". An empty
        // name throws.
        return name[0].ToString().ToLowerInvariant() + name.Substring(1);
    }
}
