#region Imports

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex.Networking;

#endregion

namespace ntcst
{
    public interface dfdys
    {
        #region Signal header

        #region Default implementations

        public EndPoint? hisnc { get => null; }
        public EndPoint? piwyv { get => null; }


        #endregion

        #endregion

        #region Signal flags
        bool zkzkp { get; }
        bool vugix { get; }

        #endregion

        #region Signal communication

        ArraySegment<byte> sarzt { get; }
        Task<int> pijkc();

        Task kgins(ArraySegment<byte> data);

        Task mhvkb(Task task, TimeSpan timeout);

        #endregion
    }
}
