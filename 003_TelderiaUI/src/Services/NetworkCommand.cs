using System;
using Telderia.Api.Network;
using Microsoft.Practices.Prism.Commands;

namespace Telderia.UI.Services
{
    /// <summary>
    /// Command that runs its action only when the network is available and otherwise shows the
    /// app's network-unavailable message, so callers need no check of their own.
    /// </summary>
    class NetworkCommand<T> : DelegateCommand<T>
    {
        public NetworkCommand(Action<T> executeAction) : 
            base((param) =>
                        {
                            if (NetworkHelper.IsNetworkAvailable)
                            {
                                executeAction(param);
                            }
                            else
                            {
                                App.ShowNetworkUnavailable();
                            }
                        }
                )
        {
        }
    }
}
