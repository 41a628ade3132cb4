/*
 * OnAttached finds the event by name through reflection and subscribes a delegate over the private
 * OnEvent, built for the event's own handler type; OnDetaching removes that same delegate. This
 * binding works for handlers whose second parameter is EventArgs or a subclass of it. EventName
 * must be set before attaching: a wrong name leaves _event null and attaching throws.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Toolkit.UI.Triggers
{
    /// <summary>
    /// Runs Command when the element raises the event named EventName; the command gets an
    /// ExtendedCommandParameter with the event's arguments (e.g. BackKeyPress, to cancel it).
    /// </summary>
    public class EventToCommand : Behavior<FrameworkElement>
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(EventToCommand), new PropertyMetadata(null));

        private EventInfo _event;
        private Delegate _handler;

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter { get; set; }

        public string EventName { get; set; }

        protected override void OnAttached()
        {
            _event = AssociatedObject.GetType().GetEvent(EventName);
            _handler = Delegate.CreateDelegate(_event.EventHandlerType, this,
                typeof(EventToCommand).GetMethod("OnEvent", BindingFlags.Instance | BindingFlags.NonPublic));
            _event.AddEventHandler(AssociatedObject, _handler);
        }

        protected override void OnDetaching()
        {
            _event.RemoveEventHandler(AssociatedObject, _handler);
        }

        private void OnEvent(object sender, EventArgs e)
        {
            var parameter = new ExtendedCommandParameter(e, sender, CommandParameter);
            // CanExecute gets the same parameter, so a command can refuse based on the event's
            // arguments. Command is read when the event fires, so rebinding it later takes effect.
            if (Command != null && Command.CanExecute(parameter)) Command.Execute(parameter);
        }
    }
}
