/*
 * Holds a release date and version, set once by the constructor and exposed through read-only
 * properties, so the pair cannot change after creation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Rebex.TlsProxy.Licensing
{
    public class ReleaseInfo
    {
        public System.DateTime ReleaseDate { get => releaseDate; }
        public System.Version Version { get => version; }

        /// <summary>
        /// Hiding the backing fields from the debugger keeps each value from showing twice beside
        /// its property.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.DateTime releaseDate;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.Version version;

        /// <summary>
        /// Both arguments are stored exactly as passed, without checks.
        /// </summary>
        public ReleaseInfo(System.DateTime releaseDate, System.Version version)
        {
            this.releaseDate = releaseDate;
            this.version = version;
        }
    }
}
