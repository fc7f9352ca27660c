using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Quatezo.Common.Utilities.DataBinding
{
    public static class DataBindingExtensions
    {
        /// <summary>
        /// Stores the value and raises the event, with the caller as sender, only when the value differs.
        /// </summary>
        public static void SetAndNotifyIfChanged<T>(this object sender, ref T field, T value, EventHandler handler)
        {
            if (SetIfChanged(ref field, value))
                handler?.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the value, runs onChanged, then raises PropertyChanged, only when the value differs.
        /// </summary>
        public static void SetAndNotifyIfChanged<T>(this object sender, ref T field, T value,
            PropertyChangedEventHandler handler, Action onChanged, string propertyName)
        {
            if (SetIfChanged(ref field, value))
            {
                onChanged?.Invoke();
                handler?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
            }
        }

        private static bool SetIfChanged<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            return true;
        }
    }
}
