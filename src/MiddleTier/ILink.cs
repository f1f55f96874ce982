namespace cyteTra.MiddleTier
{
    /// <summary>
    /// A link from an entity to related entities: a relation or a reference.
    /// </summary>
    public interface ILink
    {
        void Delete();
        void Destroy();
    }

    internal interface IRelationInternal : IRelation, ILinkInternal
    {
    }

    public interface IRelationMetadata : ILinkMetadata
    {
    }

    /// <summary>
    /// Describes the parameters an entity is looked up by.
    /// </summary>
    public interface IParameterMetadata : IContainedEntityMetadata
    {
    }

    /// <summary>
    /// Marks an entity class whose table has more than one relation to its parent's table, so a new
    /// child is joined through the relation it was added by.
    /// </summary>
    public interface IMultipleRelation
    {
    }

    public interface IEntityCollection : IEntityCollection<IEntityBase>
    {
    }

    public interface IField : IField<object>
    {
    }
}
