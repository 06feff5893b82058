/*
 * A base for view models: SetProperty stores a new value and raises PropertyChanged with the
 * caller's member name, and Close raises CloseRequested for whatever listens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Syrivan.Smart.Common
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The page that shows the model removes itself when this is raised.
        /// </summary>
        public event EventHandler CloseRequested;

        public void Close()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns whether the value changed, so a setter can skip follow-up work; CallerMemberName
        /// fills in the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "")
        {
            // An unchanged value raises no change.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            // The field is written before the event, so handlers read the new value.
            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
