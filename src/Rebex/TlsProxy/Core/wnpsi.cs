using System;
using System.Linq;
using System.Threading.Tasks;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Core.Http;

namespace Rebex.TlsProxy.Core
{
    internal class wnpsi : lwlhp, vqnus
    {
        #region Properties

        public override string hsjeu { get { return "request"; } }

        public override bool soyzk { get { return true; } }
        public override bool pwqab { get { return false; } }

        public override bool dsabd { get { return yifjs.HttpUseHostOverride; } }
        public override bool cylxf { get { return yifjs.HttpXRealIp; } }
        public override bool wbvwf { get { return yifjs.HttpXForwardedFor; } }

        public override bool csnuw { get { return yifjs.HttpXCertHeader.HasValue; } }
        public override bool hfsws { get { return yifjs.HttpUserAgentTransform.HasValue; } }
        #endregion

        public wnpsi(string name, abelj? owner, int index) : base(name, owner, index)
        {
        }

        #region Public methods

        public void ljkau(pogwi source, TunnelDef settings)
        {
            ditiw = source;
            yifjs = settings;
            qzklw = new HttpReader(kqqeh, buffer.Count);
        }

        #endregion

        #region Hook propagation connections

        protected override async Task oficj()
        {
            if (dxivb == true)
            {
                await olewr.cnhsa.WaitAsync(closingToken).ConfigureAwait(false);
            }

            olewr.zxdeb();
        }

        protected override async Task<jgghu?> jxpbm()
        {
            if ((olewr != null) && (olewr.fixqj.IsCompleted == false)) throw new InvalidOperationException("Invalid Request init method call.");

            jgghu? message = await ditiw.gueaw().ConfigureAwait(false);
            if ((message == null) && (ditiw.trqsz == cbodn.qkqql)) throw new InvalidOperationException("Invalid Request state.");

            return message;
        }

        protected override async Task piudc()
        {
            nlmed = 0;

            while (olewr.uytml() == false)
            {
                ekvws? state = olewr.ypxoh;
                if ((state == null) || (state.rhnwv == true))
                {
                    await Task.Delay(10).ConfigureAwait(false);
                }
                else
                {
                    await sugrf(khlpv.gchvh, khlpv.gchvh).ConfigureAwait(false);
                    return;
                }
            }

            if (slulr != null)
            {
                await slulr.cnhsa.WaitAsync(closingToken).ConfigureAwait(false);
            }

            if ((closed == false) && (slulr?.ypxoh?.asxzr != true))
            {
                if (myjei() == true)
                {
                    oqher($"HTTP response({olewr?.uvszb}): HTTP/1.1 400 BAD request not understood by proxy.");
                }

                olewr.ypxoh = ekvws.ciryd;

                await WriteAsync(covrk).ConfigureAwait(false);

                return;
            }
        }

        protected override async Task sugrf(khlpv expected, khlpv next)
        {
            if (dxrnk != expected) throw new InvalidOperationException("Method called on invalid state.");

            olewr.zxdeb();

            await olewr.cnhsa.WaitAsync(closingToken).ConfigureAwait(false);

            dxrnk = next;
        }

        #endregion
    }
}
