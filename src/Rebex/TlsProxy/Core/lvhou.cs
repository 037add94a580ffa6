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

        public void qsfib(HttpExchangeQueue source, TunnelDef settings)
        {
            ditiw = source;
            yifjs = settings;
            qzklw = new HttpReader(kqqeh, buffer.Count);
        }

        #endregion

        #region Hook propagation connections

        protected override Task oficj()
        {
            if ((olewr.ResponseStatus == null))
            {
                throw new InvalidOperationException("Invalid Response finish method call.");
            }

            if ((olewr.ResponseStatus.IsInterim == false))
            {
                olewr.CompleteResponse(null);
            }

            return Task.CompletedTask;
        }

        protected override async Task<HttpExchange?> jxpbm()
        {
            if (olewr != null && !olewr.ResponseDone.IsCompleted) throw new InvalidOperationException("Invalid Response init method call.");

            HttpExchange? message = await ditiw.NextExchangeAsync().ConfigureAwait(false);
            if (message == null && ditiw.State == HttpExchangeQueueState.Active) throw new InvalidOperationException($"Invalid Response state.");

            return message;
        }

        protected override Task piudc()
        {
            nlmed = 0;

            ditiw.Finish(false);

            return hhrcq(HttpResponseStatus.ProxyBadRequest);
        }

        protected override async Task sugrf(HttpProcessorState expected, HttpProcessorState next)
        {
            if (dxrnk != expected) throw new InvalidOperationException("Method called on invalid state.");

            olewr.CompleteResponse(null);

            await olewr.RequestDone.WaitAsync(closingToken).ConfigureAwait(false);

            dxrnk = next;
        }

        #endregion
    }
}
