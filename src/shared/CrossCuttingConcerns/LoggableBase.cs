/*
 * Gives subclasses an optional logger and property-change notification. The constructor looks up a
 * logger for T in InstanceManager.Environemnt under the given namespace. When the namespace is
 * blank or not registered, m_log stays null and each SafelyLog helper does nothing. Set changes a
 * field only when the value differs, and raises PropertyChanged while holding a lock on the
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DraleRel.shared.CrossCuttingConcerns
{
    class LoggableBase<T>: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Null when no environment is registered for the namespace, so each logging helper checks
        /// it before use.
        /// </summary>
        protected IDiagnosticLog m_log;

        protected string m_nameSpace;

        public LoggableBase(string nameSpace)
        {
            m_nameSpace = nameSpace;
            if (!string.IsNullOrWhiteSpace(nameSpace) && InstanceManager.Environemnt.ContainsKey(m_nameSpace))
            {
                m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<T>();
            }
        }

        protected void SafelyLogError(Exception ex)
        {
            if (m_log != null)
            {
                m_log.Error(new object[] {ex.ToString()});
            }
        }

        protected void SafelyLogError(string error)
        {
            if (m_log != null)
            {
                m_log.Error(new object[] {error});
            }
        }

        protected void SafelyLogWarning(string error)
        {
            if (m_log != null)
            {
                m_log.Warn(new object[] {error});
            }
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate to a local stops a handler removed on another thread, between
            // the check and the call, from causing a null reference.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the default equality comparer finds the values
        /// equal. Otherwise it assigns the field and raises PropertyChanged with the calling
        /// property's name, all under the instance lock, so handlers run inside it.
        /// </summary>
        protected bool Set<U>(ref U field, U value, [CallerMemberName] string propertyName = null)
        {
            lock (this)
            {
                if (EqualityComparer<U>.Default.Equals(field, value)) return false;
                field = value;
                RaisePropertyChanged(propertyName);
                return true;
            }
        }

        protected U Get<U>(U value)
        {
            lock (this)
            {
                return value;
            }
        }
    }
}
