using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace SetupUI.Framework
{
    /// <summary>
    /// Raises PropertyChanged with the name of the member that the expression reads.
    /// </summary>
    public abstract class NotifyingObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged<T>(Expression<Func<T>> expression)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(((MemberExpression)expression.Body).Member.Name));
        }
    }
}
