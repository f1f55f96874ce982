namespace cyteTra.Common
{
    /// <summary>
    /// Marks the objects that DMClient creates in-process or reaches over remoting.
    /// </summary>
    public interface IRemotingBase
    {
    }

    /// <summary>
    /// Marks the adapters that serve a collection to data binding.
    /// </summary>
    public interface IBindable
    {
    }
}
