using System;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Metadata for contained entities
    /// </summary>
    public interface IContainedEntityMetadata : IEntityMetadata
    {
        /// <summary>
        /// The DTO type
        /// </summary>
        Type DTO { get; }
        /// <summary>
        /// The CO type
        /// </summary>
        Type COType { get; }
        /// <summary>
        /// The BO Type
        /// </summary>
        Type BOType { get; }
    }
}
