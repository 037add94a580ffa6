/*
 * Holds an immutable pair of a start date and a version, set once by the constructor and exposed
 * only through read-only properties.
 */
using System;
using System.Diagnostics;
using Rebex.Licensing;
using Rebex;

namespace Rebex.TlsProxy.Licensing
{
    public class SubscriptionInfo
    {
        /// <summary>
        /// The fields are hidden from debugger views, so only the properties appear there.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DateTime startDate;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Version version;

        public SubscriptionInfo(DateTime startDate, Version version)
        {
            this.startDate = startDate;
            this.version = version;
        }

        public DateTime StartDate => startDate;

        public Version Version => version;
    }
}
