using cyteTra.Common;

namespace cyteTra.MiddleTier
{
   /// <summary>
   /// Raised before a field changes; ProposedValue is the value about to be set.
   /// </summary>
   public class FieldChangingEventArgs<T> : BaseChangingEventArgs<object>
   {
      /// <summary>
      /// proposed value of the field which is going to changed
      /// </summary>
      public readonly T ProposedValue;
      /// <summary>
      /// Constructor
      /// </summary>
      public FieldChangingEventArgs(object source, T proposedValue)
         : base(source)
      {
         ProposedValue = proposedValue;
      }
   }
}
