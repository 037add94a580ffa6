#region Imports

using System;
using System.Linq;
using System.Threading.Tasks;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Core.Http;

#endregion

namespace Rebex.TlsProxy.Core
{
    internal class lvhou : lwlhp, cfkbc
    {

        #region Properties

        public override string hsjeu { get { return "response"; } }

        public override bool soyzk { get { return false; } }
        public override bool pwqab { get { return true; } }

        #endregion

        #region Constructors
        public lvhou(string name, abelj? owner, int index) : base(name, owner, index)
        {
        }

        #endregion

        #region Public methods

        public void qsfib(pogwi source, TunnelDef settings)
        {
            ditiw = source;
            yifjs = settings;
            qzklw = new HttpReader(kqqeh, buffer.Count);
        }

        #endregion

        #region Hook propagation connections

        protected override Task oficj()
        {
            if ((olewr.ypxoh == null))
            {
                throw new InvalidOperationException("Invalid Response finish method call.");
            }

            if ((olewr.ypxoh.rhnwv == false))
            {
                olewr.bpzph(null);
            }

            return Task.CompletedTask;
        }

        protected override async Task<jgghu?> jxpbm()
        {
            if (olewr != null && !olewr.cnhsa.IsCompleted) throw new InvalidOperationException("Invalid Response init method call.");

            jgghu? message = await ditiw.nsbuj().ConfigureAwait(false);
            if (message == null && ditiw.trqsz == cbodn.qkqql) throw new InvalidOperationException($"Invalid Response state.");

            return message;
        }

        protected override Task piudc()
        {
            nlmed = 0;

            ditiw.xfprj(false);

            return hhrcq(ekvws.ciryd);
        }

        protected override async Task sugrf(khlpv expected, khlpv next)
        {
            if (dxrnk != expected) throw new InvalidOperationException("Method called on invalid state.");

            olewr.bpzph(null);

            await olewr.fixqj.WaitAsync(closingToken).ConfigureAwait(false);

            dxrnk = next;
        }

        #endregion
    }
}
