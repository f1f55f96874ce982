using System.Data;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// The parameters of an entity that names none: one table whose one column, ID, holds the key
    /// to look up.
    /// </summary>
    public class DefaultParamDS : DataSet
    {
        public DefaultParamDS()
        {
            DataTable table = Tables.Add("Parameters");
            table.Columns.Add("ID", typeof(object));
        }
    }
}
