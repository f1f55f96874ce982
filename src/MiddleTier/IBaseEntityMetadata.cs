namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Specific metadata for derived applications
    /// Abstracts a lot of stuff from those APIs
    /// </summary>    
    public interface  IBaseEntityMetadata :  IRootEntityMetadata, IContainedEntityMetadata
    {
        /// <summary>
        /// The name of the base field
        /// </summary>
        string BaseFieldName { get; }

        /// <summary>
        /// The name of the derived field
        /// </summary>
        string DerivedFieldName { get; }
    }

}
