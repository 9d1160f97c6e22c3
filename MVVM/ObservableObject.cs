using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;

namespace MVVM
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged with the name of the property an expression
    /// such as () => Text names. The dispatcher form raises on the SynchronizationContext the object
    /// was made on (the UI thread's), or directly when it was made without one.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }

        protected void DispatcherNotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            if (_context == null)
                NotifyPropertyChanged(property);
            else
                _context.Send(state => NotifyPropertyChanged(property), null);
        }
    }
}
