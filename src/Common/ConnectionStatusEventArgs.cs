namespace cyteTra.Common
{
	using System;
		
	/// <summary>
	/// Declarations of ConnectionStatusEventArgs class
	/// </summary>
	public class ConnectionStatusEventArgs : EventArgs
	{
		/// <summary>
		/// IsConnected
		/// </summary>
		public bool IsConnected;

		/// <summary>
		/// Constructor of the class
		/// </summary>
		/// <param name="IsConnected"></param>
		public ConnectionStatusEventArgs(bool IsConnected)
		{
			this.IsConnected = IsConnected;
		}
	}
}
