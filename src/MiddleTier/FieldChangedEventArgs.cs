using cyteTra.Common;

namespace cyteTra.MiddleTier
{
   /// <summary>
   /// Raised after a field has changed; OldValue holds the value it replaced.
   /// </summary>
   public class FieldChangedEventArgs<T> : BaseChangedEventArgs<object>
   {
      /// <summary>
      /// The old value of the field, which was changed
      /// </summary>
      public readonly T OldValue;
      /// <summary>
      /// Constructor
      /// </summary>
      public FieldChangedEventArgs(object source, T oldValue)
         : base(source)
      {
         OldValue = oldValue;
      }
   }
}
