/*
 * Holds a release date and a version given at construction and exposes them read-only; nothing in
 * the class changes them afterward.
 */
using System;

using Rebex;
using Rebex.Licensing;


namespace Rebex.TlsProxy.Licensing
{
    public class TlsProxyLicenseContext
    {
        /// <summary>
        /// DebuggerBrowsable Never hides these backing fields from debugger variable windows, so
        /// only the ReleaseDate and Version properties appear there.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.DateTime releaseDate;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.Version version;

        public TlsProxyLicenseContext(System.DateTime releaseDate, System.Version version)
        {
            this.releaseDate = releaseDate;
            this.version = version;
        }

        public System.DateTime ReleaseDate { get => releaseDate; }

        public System.Version Version { get => version; }
    }
}
