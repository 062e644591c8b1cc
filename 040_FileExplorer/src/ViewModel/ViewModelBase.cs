using System;
using System.ComponentModel;

namespace FileExplorer.ViewModel
{
    /// <summary>
    /// Base class for all ViewModel classes in the application.
    /// It provides support for property change notifications 
    /// and has a DisplayName property.  This class is abstract.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public ViewModelBase() { }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached. The name is passed on as given
        /// and is not checked against a real member.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion // INotifyPropertyChanged

        #region IDisposable

        /// <summary>
        /// Dispose only forwards to OnDispose, which does nothing here; derived classes override
        /// OnDispose to add their own cleanup.
        /// </summary>
        public void Dispose()
        {
            this.OnDispose();
        }

        protected virtual void OnDispose()
        {
        }

        #endregion

        #region DisplayName

        public virtual string DisplayName { get; protected set; }

        #endregion // DisplayName
    }
}
