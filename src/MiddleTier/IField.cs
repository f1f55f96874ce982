/*
 * Typed value of one entity field, with an error text and metadata. It raises typed Changing and
 * Changed events and an untyped ValueChanged event.
 */
using System;

namespace cyteTra.MiddleTier
{
    public interface IField<T>
    {
        T Value { get; set; }
        string Error { get; set; }
        string Name { get; }
        IFieldMetadata Metadata { get; }
        event FieldChangingEventHandler<T> Changing;
        event FieldChangedEventHandler<T> Changed;
        event EventHandler ValueChanged;
    }
}
