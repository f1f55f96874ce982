namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Method to handle a changed event
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="e"></param>
    public delegate void FieldChangedEventHandler<T>(IField<T> source, FieldChangedEventArgs<T> e);

    /// <summary>
    /// A method to handle a changing event
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="source"></param>
    /// <param name="e"></param>
    public delegate void FieldChangingEventHandler<T>(IField<T> source, FieldChangingEventArgs<T> e);
}
