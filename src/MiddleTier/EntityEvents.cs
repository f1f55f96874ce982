namespace cyteTra.MiddleTier
{
    /// <summary>
    /// A changed event on an entity type
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="e"></param>
    public delegate void EntityChangedEventHandler<T>(IEntityBase source, EntityChangedEventArgs<T> e);

    /// <summary>
    /// A changing event fired on an entity type
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="e"></param>
    public delegate void EntityChangingEventHandler<T>(IEntityBase source, EntityChangingEventArgs<T> e);
}
