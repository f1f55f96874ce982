/*
 * Wraps an untyped field so callers read, write and subscribe to it as type T. The constructor
 * hooks the inner field's Changing and Changed events, and each notification is raised again to
 * this wrapper's own subscribers with values cast to T; a change also fires the untyped
 * ValueChanged event. Error, Metadata, Name and ToString pass straight through to the inner field,
 * and subscriptions are stored with lock-free compare-and-swap loops.
 */
using System;
using System.Collections.Generic;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// This class decorates a field object of one type (generic) and handles
    /// data coercion so that its own user of data see the contents as its own type
    /// </summary>    
    public class FieldDecorator<T> : IField<T>
    {
        // The field being decorated
        protected IField field;

        /// <summary>
        /// Subscribes at construction, so the inner field holds references to this decorator for as
        /// long as those handlers stay attached.
        /// </summary>
        public FieldDecorator(IField field)
        {
            this.field = field;

            field.Changed += new FieldChangedEventHandler<object>(field_ValueChanged);
            field.Changing += new FieldChangingEventHandler<object>(field_ValueChanging);           
        }
        public override string ToString()
        {
            return field.ToString();
        }    
        #region Protected Methods
        void field_ValueChanging(IField<object> source, FieldChangingEventArgs<object> e)
        {
            // With no subscribers the proposed value is not cast and no argument object is built.
            if (_ValueChanging == null)
                return;
            
            FieldChangingEventArgs<T> args = 
                new FieldChangingEventArgs<T>(this, (T)e.ProposedValue);

            // Handlers run one at a time, so an exception from one is swallowed without stopping
            // the rest; the first handler that sets Cancel ends the loop and cancels the inner
            // field's change.
            foreach (Delegate del in _ValueChanging.GetInvocationList())
            {
                try
                {
                    (del as FieldChangingEventHandler<T>)(this, args);
                    if (args.Cancel)
                    {
                        e.Cancel = true;
                        break;
                    }
                }
                catch { }
            }
        }

        void RaiseValueChanged(IField<object> source, FieldChangedEventArgs<object> e)
        {
            if (_ValueChanged == null)
                return;
            
            // An old value of null or DBNull becomes default(T), so for T of int a field that was
            // DBNull reports 0 as its old value.
            FieldChangedEventArgs<T> args =
                new FieldChangedEventArgs<T>(this, e.OldValue == null || e.OldValue == DBNull.Value ? default(T) : (T)e.OldValue);

            foreach (Delegate del in _ValueChanged.GetInvocationList())
            {
                try
                {
                    (del as FieldChangedEventHandler<T>)(this, args);
                }
                catch { }
            }
        }                  

        /// <summary>
        /// Typed Changed subscribers are notified first, then untyped ValueChanged subscribers with
        /// EventArgs.Empty.
        /// </summary>
        void field_ValueChanged(IField<object> source, FieldChangedEventArgs<object> e)
        {
            RaiseValueChanged(source, e);
            if (_NonTypedValueChanged != null)
                _NonTypedValueChanged(this, EventArgs.Empty);
        }           
        
        #endregion Protected Methods

        #region IField<T> Members

        public T Value
        {
            get
            {
                // Null and DBNull read as default(T): for T of int that is 0, for string it is
                // null; any other value is cast directly.
                if (field.Value == null || field.Value == DBNull.Value) return default(T);
                return (T)field.Value;
            }
            set
            {
                // Writes hand the value to the inner field as it is; nothing is converted on the
                // way in.
                field.Value = value;
            }
        }

        public string Error
        {
            get
            {
                return field.Error;
            }
            set
            {
                field.Error = value;
            }
        }

        public IFieldMetadata Metadata
        {
            get { return field.Metadata; }
        }

        public string Name
        {
            get { return field.Name; }
        }

        /// <summary>
        /// Occurs when the field value is about to change
        /// </summary>
        public event FieldChangingEventHandler<T> Changing
        {
            // Combines the new handler into a fresh delegate and stores it only if the field still
            // holds the delegate read at the start of the pass; if another thread changed it
            // meanwhile, the loop rereads and retries, so no concurrent subscription is lost.
            add
            {
                FieldChangingEventHandler<T> current;
                do
                {
                    current = _ValueChanging;
                    FieldChangingEventHandler<T> newDelegate = (FieldChangingEventHandler<T>)Delegate.Combine(current, value);
                    if (System.Threading.Interlocked.CompareExchange(ref _ValueChanging, newDelegate, current) == current)
                    {
                        break;
                    }
                } while (true);
            }
            // Same retry loop as add; removing a handler that is not subscribed leaves the list
            // unchanged.
            remove
            {
                FieldChangingEventHandler<T> current;
                do
                {
                    current = _ValueChanging;
                    FieldChangingEventHandler<T> newDelegate = (FieldChangingEventHandler<T>)Delegate.Remove(current, value); 
                    if (System.Threading.Interlocked.CompareExchange(ref _ValueChanging, newDelegate, current) == current)
                    {
                        break;
                    }
                } while (true);
            }
        }

        /// <summary>
        /// Occurs when the field value has been changed
        /// </summary>
        public event FieldChangedEventHandler<T> Changed
        {
            // Uses the same compare-and-swap retry as Changing, on the typed Changed list.
            add
            {
                FieldChangedEventHandler<T> current;
                do
                {
                    current = _ValueChanged;
                    FieldChangedEventHandler<T> newDelegate = (FieldChangedEventHandler<T>)Delegate.Combine(current, value);
                    if (System.Threading.Interlocked.CompareExchange(ref _ValueChanged, newDelegate, current) == current)
                    {
                        break;
                    }
                } while (true);
            }
            remove
            {
                FieldChangedEventHandler<T> current;
                do
                {
                    current = _ValueChanged;
                    FieldChangedEventHandler<T> newDelegate = (FieldChangedEventHandler<T>)Delegate.Remove(current, value); 
                    if (System.Threading.Interlocked.CompareExchange(ref _ValueChanged, newDelegate, current) == current)
                    {
                        break;
                    }
                } while (true);
            }
        }

        /// <summary>
        /// Occurs when the field value has been changed
        /// </summary>
        public event EventHandler ValueChanged
        {
            // Untyped subscribers are raised only after a change, from field_ValueChanged, once
            // the typed Changed handlers have run.
            add
            {
                EventHandler current;
                do
                {
                    current = _NonTypedValueChanged;
                    EventHandler newDelegate = (EventHandler)Delegate.Combine(current, value);
                    if (System.Threading.Interlocked.CompareExchange(ref _NonTypedValueChanged, newDelegate, current) == current)
                    {
                        break;
                    }
                } while (true);
            }
            remove
            {
                EventHandler current;
                do
                {
                    current = _NonTypedValueChanged;
                    EventHandler newDelegate = (EventHandler)Delegate.Remove(current, value); 
                    if (System.Threading.Interlocked.CompareExchange(ref _NonTypedValueChanged, newDelegate, current) == current)
                    {
                        break;
                    }
                } while (true);
            }
        }
               
        /// <summary>
        /// Backing delegate lists for the three events; each is null while it has no subscribers,
        /// which the raise methods check before doing any work.
        /// </summary>
        FieldChangingEventHandler<T> _ValueChanging;
        FieldChangedEventHandler<T> _ValueChanged;
        EventHandler _NonTypedValueChanged;
        #endregion IField<T> Members
    }
}
