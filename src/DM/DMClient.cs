#region Using Directives

using System;
using System.Collections;
using System.Transactions;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Threading;

using cyteTra.Common;
using cyteTra.MiddleTier;
using cyteTra.Security;
using cyteTra.Security.Roles;

#endregion

namespace cyteTra.DM
{
	/// <summary>
	/// Client for the DM server.
	/// </summary>
	public class DMClient : IDMClient
	{
		#region Constants

		/// <summary>
		/// Time constants
		/// </summary>
		private const int TIMEOUTDOC = 60;
		private const int TIMEOUTSES = 36000;
		private const int PINGTEMP   = 55000;

		/// <summary>
		/// Default server to be used
		/// </summary>
		private const string DMSERVER    = "cyteTra.DM.DMServer";
		/// <summary>
		/// These are static, so all instances in the process share one session and user name.
		/// </summary>
		private static int _sessionID = 0;
		private static string sUserName;

		/// <summary>
		/// Permission cache
		/// </summary>
		private static Hashtable _permissions = new Hashtable();

		/// <summary>
		/// Time synchronization with the server
		/// </summary>
		private ICOTimeSync _coTimeSync;

		#endregion

		#region Events

		/// <summary>
		/// Connection status event
		/// </summary>
		public event ConnectionStatus ConnectionStatusChanged;

		/// <summary>
		/// Update StaticListsTimeStamps.
		/// </summary>
		public event StaticTimeStamps UpdateStaticListsTimeStamps;

		/// <summary>
		/// The ping thread of the session; like the session it is shared by all instances, and
		/// Logout ends it.
		/// </summary>
		static Thread _pingThread;
		static readonly object _pingLock = new object();

		#endregion

		#region Login/Logout methods

		/// <summary>
		/// Loging the user to the server
		/// </summary>
		/// <param name="userName">User Name</param>
		/// <param name="password">Password</param>
		public void Login(string userName, string password)
		{
			// A second login is ignored while a session ID is held, so only one ping thread is
			// started.
			if (_sessionID != 0)
				return;

			sUserName = userName;
			_sessionID = DMServerInstance.Login(userName, password);

			_pingThread = new Thread(new ThreadStart(this.Ping));
			// A background thread does not keep the process alive on exit.
			_pingThread.IsBackground = true;
			_pingThread.Start();

		}



		/// <summary>
		/// Loging the user to the server
		/// </summary>
		/// <param name="Credentials">Credentials</param>
		public void Login(Hashtable Credentials){

				if(_sessionID!=0)
					return;

				// A missing key gives a null user name; a non-string value throws before the
				// server is called.
				sUserName = (string)Credentials["UserName"];
			_sessionID = DMServerInstance.Login(Credentials);

				_pingThread = new Thread(new ThreadStart(this.Ping));
				_pingThread.IsBackground = true;
				_pingThread.Start();

		}


		/// <summary>
		/// Log a user out of the system
		/// </summary>
		public void Logout()
		{
			DMServerInstance.Logout();
			// The session is over, so a later Login signs in again, and its ping thread ends.
			_sessionID = 0;
			lock (_pingLock)
			{
				_pingThread = null;
				Monitor.PulseAll(_pingLock);
			}
		}


		/// <summary>
		/// Locks a document for the current user
		/// </summary>
		/// <param name="documentID">ID of the document</param>
		public void LockDoc(string entityID, ID documentID)
		{
			this.DMServerInstance.LockDoc(entityID, documentID);
		}


		/// <summary>
		/// Unlocks a locked document
		/// </summary>
		/// <param name="documentID"></param>
		public void UnlockDoc(string entityID, ID documentID)
		{
			this.DMServerInstance.UnlockDoc(entityID, documentID, true);
		}


		/// <summary>
		/// Ping the DM in loop to check connection status, until Logout ends the session
		/// </summary>
		public void Ping()
		{
			while (_pingThread == Thread.CurrentThread)
			{
				// A failure in the ping, the clock sync or the list refresh is reported as
				// disconnected.
				try
				{
					DMServerInstance.Ping();
					// Handlers run on the ping thread, not the caller's thread.
					OnConnectionStatusChanged(true);

					if (_coTimeSync != null)
						_coTimeSync.SynchronizeWithServer();

					if (UpdateStaticListsTimeStamps != null)
						UpdateStaticListsTimeStamps();
				}
				catch
				{
					OnConnectionStatusChanged(false);
				}
				// The thread waits 55 seconds between rounds, also after a failure, or until
				// Logout; the first ping runs at once. The wait is outside a finally block, where
				// Mono could not end the thread when the program exits.
				lock (_pingLock)
					if (_pingThread == Thread.CurrentThread)
						Monitor.Wait(_pingLock, PINGTEMP);

			}
		}
		#endregion

		#region Properties

		/// <summary>
		/// User name
		/// </summary>
		public string UserName
		{
			get
			{
				return sUserName;
			}
		}

		/// <summary>
		/// Time synchronization with the server
		/// </summary>
		public ICOTimeSync COTimeSync
		{
			get
			{
				return _coTimeSync;
			}
			set
			{
				_coTimeSync = value;
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Permission check
		/// </summary>
		/// <param name="permissionName">Permission name</param>
		/// <returns>true/false</returns>
		public bool CheckPermission(string permissionName)
		{
			// Read if from cache
			if (_permissions.ContainsKey(permissionName))
				return (bool) _permissions[permissionName];

			// Read it from the server
			bool permission = DMServerInstance.CheckPermission(permissionName);
			// Cached for the process lifetime in the shared static table; this class never removes
			// entries.
			_permissions.Add(permissionName, permission);
			return permission;
		}

		
		/// <summary>
		/// Gets all the users
		/// </summary>
		/// <returns>Array of user info</returns>
		public UserInfo[] GetAllUsers()
		{
			return DMServerInstance.GetAllUsers();
		}

		/// <summary>
		/// Gets all the roles
		/// </summary>
		/// <returns>Array of role info</returns>
		public RoleInfo[] GetAllRoles()
		{
			return DMServerInstance.GetAllRoles();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Instance of the DMServer
		/// </summary>
		private IDMServer DMServerInstance
		{
			// Each access builds a new instance or proxy and refreshes the call context, so
			// nothing is kept between calls.
			get
			{
				return (IDMServer)createInstance(DMSERVER);
			}
		}

		/// <summary>
		/// Raise the connection status changed event
		/// </summary>
		/// <param name="connected">true/false</param>
		private void OnConnectionStatusChanged(bool connected)
		{
			if (ConnectionStatusChanged != null)
				ConnectionStatusChanged(this, new ConnectionStatusEventArgs(connected));
		}

	
		/// <summary>
		/// Get a new transaction
		/// </summary>
		/// <returns>A new transaction from the server</returns>
		public ITransaction GetNewTransaction()
		{
			// Mono deadlocks when SqlConnection's type is first set up while the proxy of the
			// transaction's connection is made, so it is set up before.
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(System.Data.SqlClient.SqlConnection).TypeHandle);
			ITransaction transaction = DMServerInstance.GetNewTransaction();

			// The caller receives a transaction that has already begun, or the error that kept
			// it from beginning.
			Exception error = transaction.BeginTransaction();
			if (error != null)
				throw error;
			return transaction;
		}


		/// <summary>
		/// Creates a new object as per specified parameters
		/// </summary>
		/// <param name="remoteType">Type name</param>
		/// <returns>Object of the type</returns>
		private IRemotingBase createInstance(string remoteType)
		{
			IRemotingBase remotingBase = null;
			string _defaultServer = MTServices.Instance._defaultServer;
			if (_sessionID != 0)
			{
				// Once a session exists, every server call carries the session ID and the client's
				// current UTC offset in the call context; the login call itself goes out without
				// it.
				CallContext.SetData("ContextData", 
					new ContextData(_sessionID, 
					TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now)));
			}
			
				// The remoting server is local
			if (!_defaultServer.ToLower().StartsWith("tcp") && !(_defaultServer.ToLower().StartsWith("http")))
			{
				Assembly assembly = GetType().Assembly;
				// The type name is matched ignoring case, and a missing type throws instead of
				// returning null.
				Type type = assembly.GetType(remoteType, true, true);
				remotingBase = (IRemotingBase)Activator.CreateInstance(type);	
			}
			else
			{
				remotingBase = (IRemotingBase) Activator.GetObject(
					typeof(IRemotingBase), _defaultServer);
                 
			}
			return remotingBase;
		}
		#endregion

	}
}
