using System;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Values follow declaration order (FieldChanged = 0), so reordering the members changes them.
    /// </summary>
    public enum ChangeReason { FieldChanged, RelationChanged, ReferenceChanged };

    // don't change the order of this flags enumeration, rtyping and row merging rely on that    
    /// <summary>
    /// The state of the entity under the record manager
    /// </summary>
    [FlagsAttribute]
    public enum EntityState { Unchanged = 2, Added = 4, Deleted = 8, Modified = 16, All = (Unchanged | Added | Deleted | Modified) }
}
