/*
 * Delegate type for connection status changes, receiving the sender and ConnectionStatusEventArgs.
 */
namespace cyteTra.Common
{
    public delegate void ConnectionStatus(object sender, ConnectionStatusEventArgs e);
}
