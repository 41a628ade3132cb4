// Stand-in for Prism 4's Microsoft.Practices.Prism.ViewModel.NotificationObject: INotifyPropertyChanged with RaisePropertyChanged by name, by caller or by expression.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Microsoft.Practices.Prism.ViewModel
{
    public abstract class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises PropertyChanged for the named property (the calling property when no name is given).</summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Raises PropertyChanged for the property the expression names (() => Property).</summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null) throw new ArgumentNullException("propertyExpression");
            var member = propertyExpression.Body as MemberExpression;
            if (member == null) throw new ArgumentException("The expression must name a property.", "propertyExpression");
            RaisePropertyChanged(member.Member.Name);
        }
    }
}
