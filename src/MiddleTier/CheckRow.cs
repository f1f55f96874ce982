using System.Data;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Checks a data row against a set of keys and may cancel the operation
    /// </summary>
    public delegate void CheckRow(DataRow _dr, string[] _keys, ref bool _cancel);
}
