using System;

namespace cyteTra.Common
{
    /// <summary>
    /// Covariant, so the arguments of any change pass where those of a change of object are wanted.
    /// </summary>
    public interface IBaseChangedEventArgs<out T>
    {
    }

    public interface IBaseChangingEventArgs<out T>
    {
        bool Cancel { get; set; }
    }

    /// <summary>
    /// Raised after a change; Source is the object that changed.
    /// </summary>
    public class BaseChangedEventArgs<T> : EventArgs, IBaseChangedEventArgs<T>
    {
        private object _source;

        public BaseChangedEventArgs(object source)
        {
            _source = source;
        }

        public object Source { get { return _source; } }
    }

    /// <summary>
    /// Raised before a change; setting Cancel stops it.
    /// </summary>
    public class BaseChangingEventArgs<T> : EventArgs, IBaseChangingEventArgs<T>
    {
        private object _source;
        private bool _cancel;

        public BaseChangingEventArgs(object source)
        {
            _source = source;
        }

        public object Source { get { return _source; } }

        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }
    }

    public enum CollectionChangeType { Add, Remove, EntityChanged };

    /// <summary>
    /// Raised after a collection changed: Value was added, removed or changed at ListIndex;
    /// InnerEvent is the entity's own event when the change came from inside an entity.
    /// </summary>
    public class CollectionChangedEventArgs<TKey, TValue, TInner> : BaseChangedEventArgs<object>
    {
        private TInner _innerEvent;
        private TValue _value;
        private CollectionChangeType _changeType;
        private int _listIndex;

        public CollectionChangedEventArgs(object source, TInner innerEvent, TValue value,
            CollectionChangeType changeType, int listIndex)
            : base(source)
        {
            _innerEvent = innerEvent;
            _value = value;
            _changeType = changeType;
            _listIndex = listIndex;
        }

        public CollectionChangedEventArgs(object source, TValue value,
            CollectionChangeType changeType, int listIndex)
            : this(source, default(TInner), value, changeType, listIndex)
        {
        }

        public TInner InnerEvent { get { return _innerEvent; } }
        public TValue Value { get { return _value; } }
        public CollectionChangeType ChangeType { get { return _changeType; } }
        public int ListIndex { get { return _listIndex; } }
    }

    /// <summary>
    /// Raised before a collection changes; setting Cancel stops the change.
    /// </summary>
    public class CollectionChangingEventArgs<TKey, TValue, TInner> : BaseChangingEventArgs<object>
    {
        private TInner _innerEvent;
        private TValue _value;
        private CollectionChangeType _changeType;
        private int _listIndex;

        public CollectionChangingEventArgs(object source, TInner innerEvent, TValue value,
            CollectionChangeType changeType, int listIndex)
            : base(source)
        {
            _innerEvent = innerEvent;
            _value = value;
            _changeType = changeType;
            _listIndex = listIndex;
        }

        public TInner InnerEvent { get { return _innerEvent; } }
        public TValue Value { get { return _value; } }
        public CollectionChangeType ChangeType { get { return _changeType; } }
        public int ListIndex { get { return _listIndex; } }
    }

    /// <summary>
    /// Lets a handler cancel an operation and say why.
    /// </summary>
    public class CancelMessageEventArgs : EventArgs
    {
        private bool _cancel;
        private string _message;

        public CancelMessageEventArgs()
        {
        }

        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }
    }
}
