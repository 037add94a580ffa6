/*
 * Decides whether a client address may connect. An address in any Allow range is accepted even if
 * a Deny range also covers it, an address only in a Deny range is rejected, and any other address
 * is accepted.
 */
using System;
using System.Linq;
using System.Net;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Core;

namespace Rebex.TlsProxy;

public class IPFilter : IIPFilter
{
    readonly IPFilterSection config;

    public IPFilter(IPFilterSection config)
    {
        this.config = config ?? throw new NullReferenceException(nameof(config));
    }
    
    public bool IsAllowed(IPAddress address)
    {
        if (config.Allow.Any(p => p.Contains(address)))
            return true;
        if (config.Deny.Any(p => p.Contains(address)))
            return false;
        return true;
    }
}
