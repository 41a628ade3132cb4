/*
 * Prism delegate commands whose action runs only if the network is available at the moment the
 * command executes. Otherwise the app's network-unavailable message is shown.
 */
using System;
using Telderia.Api.Network;
using Microsoft.Practices.Prism.Commands;

namespace Telderia.UI.Services
{
    /// <summary>
    /// Generic form that passes the command parameter through unchanged to executeAction.
    /// </summary>
    class NetworkCommand<T> : DelegateCommand<T>
    {
        public NetworkCommand(Action<T> executeAction) : 
            base((param) =>
                        {
                            // Checked on each execution rather than at construction, so the same
                            // command instance works again once connectivity returns.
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

    /// <summary>
    /// Parameterless form of NetworkCommand&lt;T&gt;: the action runs only when the network is
    /// available, otherwise the network-unavailable message is shown.
    /// </summary>
    class NetworkCommand : DelegateCommand
    {
        public NetworkCommand(Action executeAction) :
            base(() =>
                        {
                            if (NetworkHelper.IsNetworkAvailable)
                            {
                                executeAction();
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
