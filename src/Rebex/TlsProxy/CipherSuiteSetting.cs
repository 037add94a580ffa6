/*
 * Wraps a cipher-suite setting string. The constructor parses the text once into a TlsCipherSuite
 * value, and ToString returns the text exactly as given, so the setting round-trips unchanged.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Rebex.Net;
using Rebex.TlsProxy;

namespace Rebex.TlsProxy;

public class CipherSuiteSetting
{
    #region Members

    string text;

    #endregion

    #region Properties

    public TlsCipherSuite CipherSuite
    {
	    get;
    }

    #endregion

    #region Construction & Destruction

    public CipherSuiteSetting(string text)
    {
	    this.text = text;
		CipherSuite = ProtocolExtensions.ParseCipherSuites(text);
	}

    #endregion

    #region Methods

    public override string ToString()
    {
	    return text;
    }
    
    public static CipherSuiteSetting Parse(string text)
    {
	    // Null text returns null instead of throwing, so an absent setting stays absent.
	    if (text is null) return null;
        return new CipherSuiteSetting(text);
    }

    #endregion
}
