// Stand-in for MinoTia.Security.Authorization.ContextWriter, outside code that writes the caller's
// security context onto an open SQL Server connection. Here the context is the caller's identity name,
// written with SET CONTEXT_INFO.
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;

namespace MinoTia.Security.Authorization.ContextWriter
{
    public static class ContextWriter
    {
        public static void WriteContext(SqlConnection connection)
        {
            byte[] context = Encoding.Unicode.GetBytes(Thread.CurrentPrincipal.Identity.Name ?? "");
            using (SqlCommand command = new SqlCommand("SET CONTEXT_INFO @context", connection))
            {
                command.Parameters.Add("@context", SqlDbType.VarBinary, 128).Value = context;
                command.ExecuteNonQuery();
            }
        }
    }
}
