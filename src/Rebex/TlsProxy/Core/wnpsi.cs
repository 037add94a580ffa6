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

        public void ljkau(HttpExchangeQueue source, TunnelDef settings)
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
                await olewr.ResponseDone.WaitAsync(closingToken).ConfigureAwait(false);
            }

            olewr.CompleteRequest();
        }

        protected override async Task<HttpExchange?> jxpbm()
        {
            if ((olewr != null) && (olewr.RequestDone.IsCompleted == false)) throw new InvalidOperationException("Invalid Request init method call.");

            HttpExchange? message = await ditiw.OpenExchangeAsync().ConfigureAwait(false);
            if ((message == null) && (ditiw.State == HttpExchangeQueueState.Active)) throw new InvalidOperationException("Invalid Request state.");

            return message;
        }

        protected override async Task piudc()
        {
            nlmed = 0;

            while (olewr.TryClaimResponse() == false)
            {
                HttpResponseStatus? state = olewr.ResponseStatus;
                if ((state == null) || (state.IsInterim == true))
                {
                    await Task.Delay(10).ConfigureAwait(false);
                }
                else
                {
                    await sugrf(HttpProcessorState.ParserError, HttpProcessorState.ParserError).ConfigureAwait(false);
                    return;
                }
            }

            if (slulr != null)
            {
                await slulr.ResponseDone.WaitAsync(closingToken).ConfigureAwait(false);
            }

            if ((closed == false) && (slulr?.ResponseStatus?.ClosesConnection != true))
            {
                if (myjei() == true)
                {
                    oqher($"HTTP response({olewr?.Id}): HTTP/1.1 400 BAD request not understood by proxy.");
                }

                olewr.ResponseStatus = HttpResponseStatus.ProxyBadRequest;

                await WriteAsync(covrk).ConfigureAwait(false);

                return;
            }
        }

        protected override async Task sugrf(HttpProcessorState expected, HttpProcessorState next)
        {
            if (dxrnk != expected) throw new InvalidOperationException("Method called on invalid state.");

            olewr.CompleteRequest();

            await olewr.ResponseDone.WaitAsync(closingToken).ConfigureAwait(false);

            dxrnk = next;
        }

        #endregion
    }
}
