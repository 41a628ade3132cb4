using System;

namespace Toolkit.UI.Triggers
{
    /// <summary>
    /// What a command bound to an event gets: the event's arguments, its sender and the bound
    /// parameter.
    /// </summary>
    public class ExtendedCommandParameter
    {
        public ExtendedCommandParameter(EventArgs eventArgs, object sender, object parameter)
        {
            EventArgs = eventArgs;
            Sender = sender;
            Parameter = parameter;
        }

        public EventArgs EventArgs { get; private set; }

        public object Sender { get; private set; }

        public object Parameter { get; private set; }
    }
}
