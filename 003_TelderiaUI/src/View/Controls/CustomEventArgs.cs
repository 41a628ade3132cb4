/*
 * An event argument type that carries nothing beyond EventArgs.
 */
using System;

namespace Telderia.UI.View.Controls
{
    public class CustomEventArgs : EventArgs
    {
    }
}
