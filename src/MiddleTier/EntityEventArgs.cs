using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Raised after an entity changed: InnerEvent is the change of the field, child collection or
    /// reference that caused it.
    /// </summary>
    public class EntityChangedEventArgs<T> : BaseChangedEventArgs<IEntityBase>
    {
        private IBaseChangedEventArgs<T> _innerEvent;
        private ChangeReason _reason;

        public EntityChangedEventArgs(object source, IBaseChangedEventArgs<T> innerEvent, ChangeReason reason)
            : base(source)
        {
            _innerEvent = innerEvent;
            _reason = reason;
        }

        public IBaseChangedEventArgs<T> InnerEvent { get { return _innerEvent; } }
        public ChangeReason Reason { get { return _reason; } }
    }

    /// <summary>
    /// Raised before an entity changes; setting Cancel stops the change.
    /// </summary>
    public class EntityChangingEventArgs<T> : BaseChangingEventArgs<IEntityBase>
    {
        private IBaseChangingEventArgs<T> _innerEvent;
        private ChangeReason _reason;

        public EntityChangingEventArgs(object source, IBaseChangingEventArgs<T> innerEvent, ChangeReason reason)
            : base(source)
        {
            _innerEvent = innerEvent;
            _reason = reason;
        }

        public IBaseChangingEventArgs<T> InnerEvent { get { return _innerEvent; } }
        public ChangeReason Reason { get { return _reason; } }
    }
}
