/*
 * Reference metadata, which adds flags for cascading saves and deletes.
 */
using System;

namespace cyteTra.MiddleTier
{
    [Flags]
    public enum PersistenceOptions
    {
        CascadeSave = 2,
        CascadeDelete = 4,
        /// <summary>
        /// ~4 sets every bit except CascadeDelete, so Default includes CascadeSave. All is 2 + 4 =
        /// 6.
        /// </summary>
        Default = ~CascadeDelete,
        All = CascadeSave + CascadeDelete
    }

    public interface IReferenceMetadata : ILinkMetadata
    {
        PersistenceOptions PersistenceOptions { get; }
    }
}
