using System;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Collections;
using System.Runtime.Remoting.Messaging;

using cyteTra.Common;
using cyteTra.Security;

namespace cyteTra.DM
{
    /// <summary>
    /// This class is the framework remoting server object 
    /// </summary>
    public class DMServer : MarshalByRefObject, cyteTra.Common.IDMServer
    {
        /// <summary>
        /// Seconds without a Ping before a session counts as stale. A stale session's documents can
        /// be taken over, and its user can log in again.
        /// </summary>
        public const int TIMEOUTDOC = 60; // 60 seconds        
        public const int TIMEOUTSES = 10*3600; // 10 hrs
        /// <summary>
        /// Milliseconds: 60 * 1000 - 5000 = 55000. A client pinging at this interval refreshes
        /// tTime 5 seconds before TIMEOUTDOC runs out.
        /// </summary>
        public const int PINGTEMP = TIMEOUTDOC * 1000 - 5000; // seconds * 1000 - 5 sec

        /// <summary>
        /// Constructor 
        /// </summary>
        public DMServer()
        {
        }

        #region IDMServer Members
        /// <summary>
        /// Login a user. 
        /// Once a user login he can not login again and remain session active
        /// </summary>                
        public int Login(IIdentity iid)
        {
            UserInfo ui = null;
            int iOldSID = 0;
            bool isLoggedIn = false;

            // The check and the insert run under one lock, so two logins with the same name cannot
            // both pass the duplicate check. A live session blocks the login. A stale session is
            // deleted, together with its document locks, before a new id is issued.
            lock (hInt2UserInfo)
            {
                foreach (DictionaryEntry de in hInt2UserInfo)
                {
                    ui = (UserInfo)de.Value;
                    if (ui.sUserName == iid.Name)
                    {
                        isLoggedIn = true;
                        iOldSID = (int)de.Key;
                        break;
                    }
                }

                if (isLoggedIn)
                {
                    // The gap is rounded to whole seconds with banker's rounding. Math.Round(60.5)
                    // is 60, so a 60.5 s gap still counts as live, while 60.6 s does not.
                    TimeSpan tsDelta = DateTime.Now - ui.tTime;
                    if (Math.Round(tsDelta.TotalSeconds) <= TIMEOUTDOC)
                        throw new Exception(string.Format("User {0} is already logged in", ui.sUserName));

                    // previous session has exceeded the timeout limit. 
                    // we need to cleanup sessions data kept in hInt2UserInfo and hDocInfo2Int
                    DelUser(iOldSID);
                }

                // all user name checks & passwod checks have to happen before this next call to avoid 
                // an attack that involves spamming the login with long names causes 
                // a big memory waste on the middle-tier          
                int iSID = 0;
                // Never issues 0, and redraws any id already in the table, so each live session
                // has a unique non-zero id.
                while (iSID == 0 || hInt2UserInfo.ContainsKey(iSID))
                    iSID = NextSessionID();

                // new user login, create a new session id & start filling the user info data
                hInt2UserInfo[iSID] = new UserInfo(iid.Name, DateTime.Now, iid);
                return iSID;
            }
        }
        /// <summary>
        /// Login a user. 
        /// Once a user login he can not login again and remain session active
        /// </summary>                
        public int Login(string account, string password)
        {
            IIdentity identity;
            // Authentication finishes before Login(identity) takes the lock, so failed attempts
            // never touch the session table.
            IAuthenticationProvider ap = AuthenticationFactory.GetAuthenticationProvider();
            if (!ap.Authenticate(new NamePasswordCredential(account, password), out identity))
                throw new Exception("Invalid username or password");

            return Login(identity);
        }
        /// <summary>
        /// Login a user. 
        /// Once a user login he can not login again and remain session active
        /// </summary>                
        public int Login(Hashtable Credentials)
        {
            IIdentity identity;
            IAuthenticationProvider ap = AuthenticationFactory.GetAuthenticationProvider();
            if (!ap.Authenticate(Credentials, out identity))
                throw new Exception("Invalid username or password");

            return Login(identity);
        }

        /// <summary>
        /// Interogation of logged users
        /// </summary>        
        public string GetInfo()
        {
            // Builds one tab-separated line per session (name, id, tTime), followed by one line
            // for each document that session has locked.
            string sRet = string.Empty;
            lock (hInt2UserInfo)
            foreach (DictionaryEntry de in hInt2UserInfo)
            {
                UserInfo ud = (UserInfo)de.Value;
                sRet += ud.sUserName + "\t" + de.Key + "\t" + ud.tTime.ToString() + "\n";

                // Scans every lock for each session, so the cost grows with sessions times locks.
                foreach (DictionaryEntry deDoc in hDocInfo2Int)
                {
                    if ((int)deDoc.Value == (int)de.Key)
                    {
                        DocumentInfo di = (DocumentInfo)deDoc.Key;
                        sRet += di.sEntityID + "\t" + di.iDocumentID.ToString() + "\n";
                    }
                }
            }

            return sRet;
        }
        public void FillUsersDataSet(ref System.Data.DataSet dsUsers)
        {
            // Expects Tables[0] to take name, time and open-doc count positionally, plus an
            // OPEN_DOCS column. Tables[1] needs DOC_ENTITY_ID, DOC_ID and a relation to Tables[0],
            // which SetParentRow requires.
            System.Data.DataTable dtUsers = dsUsers.Tables[0];
            System.Data.DataTable dtDocs = dsUsers.Tables[1];

            lock (hInt2UserInfo)
            foreach (DictionaryEntry deUser in hInt2UserInfo)
            {
                UserInfo ud = (UserInfo)deUser.Value;

                int iOpenDocs = 0;
                // The count is added as 0 and overwritten once the document loop has counted.
                System.Data.DataRow drUser = dtUsers.Rows.Add(ud.sUserName, ud.tTime, 0);

                foreach (DictionaryEntry deDoc in hDocInfo2Int)
                {
                    if ((int)deDoc.Value == (int)deUser.Key)
                    {
                        DocumentInfo di = (DocumentInfo)deDoc.Key;
                        System.Data.DataRow drDoc = dtDocs.NewRow();
                        drDoc["DOC_ENTITY_ID"] = di.sEntityID;
                        drDoc["DOC_ID"] = di.iDocumentID;
                        drDoc.SetParentRow(drUser);
                        dtDocs.Rows.Add(drDoc);
                        iOpenDocs += 1;
                    }
                }

                drUser["OPEN_DOCS"] = iOpenDocs;
            }
        }

        /// <summary>
        /// Logout   
        /// </summary>
        public void Logout()
        {
            // Ends only the caller's own session. A caller without a session is ignored, but
            // SessionID throws when no ContextData is attached.
            lock (hInt2UserInfo)
            {
                if (hInt2UserInfo.ContainsKey(SessionID))
                    DelUser(SessionID);
            }
        }
        /// <summary>
        /// Ends the first session with this name. Login keeps user names unique, so there is at
        /// most one.
        /// </summary>
        public void Logout(string sUserName)
        {
            lock (hInt2UserInfo)
            {
                foreach (DictionaryEntry de in hInt2UserInfo)
                    if (((UserInfo)de.Value).sUserName == sUserName)
                    {
                        DelUser((int)de.Key);
                        break;
                    }
            }
        }

        /// <summary>
        /// Refreshes tTime, which Login and LockDoc compare with TIMEOUTDOC to decide whether this
        /// session is still live.
        /// </summary>
        public void Ping()
        {
            lock (hInt2UserInfo)
            {
                if (hInt2UserInfo.ContainsKey(SessionID))
                {
                    UserInfo ui = (UserInfo)hInt2UserInfo[SessionID];
                    ui.tTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Lock a document by entity type/id.
        /// Only users with the same roles can lock a doc.
        /// </summary>
        public void LockDoc(string sEntityID, MiddleTier.ID iDocumentID)
        {
            lock (hInt2UserInfo)
            {
                if (!hInt2UserInfo.ContainsKey(SessionID))
                    throw new Exception(string.Format("User SID {0} is not logged in", SessionID));
                // DocumentInfo equality compares the entity id and the document id, so a fresh
                // instance finds an existing lock.
                DocumentInfo di = new DocumentInfo(sEntityID, iDocumentID);
                if (!hDocInfo2Int.ContainsKey(di))
                    hDocInfo2Int[di] = SessionID;
                else
                {
                    int iExistingSid = (int)hDocInfo2Int[di];
                    // Relocking your own document changes nothing.
                    if (iExistingSid == SessionID) return; // document is already locked by him
                    // A lock whose owner session is gone, or has not pinged for more than
                    // TIMEOUTDOC seconds, is taken over silently.
                    if (hInt2UserInfo.ContainsKey(iExistingSid))
                    {
                        TimeSpan tsDelta = DateTime.Now - (
                            (UserInfo)hInt2UserInfo[iExistingSid]).tTime;
                        if (Math.Round(tsDelta.TotalSeconds) <= TIMEOUTDOC)
                            throw new DocumentLockedException(
                                string.Format("The document is locked by {0} !",
                                ((UserInfo)hInt2UserInfo[iExistingSid]).sUserName));
                    }

                    // document was not locked or timeout has expired
                    hDocInfo2Int[di] = SessionID;
                }
            }
        }
        /// <summary>
        /// Unlock a doc by entity id/ doc id.
        /// </summary>                
        public void UnlockDoc(string sEntityID, MiddleTier.ID iDocumentID, bool bUnlockIfMineOnly)
        {
            lock (hInt2UserInfo)
            {
                // A caller without a live session cannot unlock anything; the call just returns.
                if (!hInt2UserInfo.ContainsKey(SessionID))
                    return;
                DocumentInfo di = new DocumentInfo(sEntityID, iDocumentID);
                if (!hDocInfo2Int.ContainsKey(di)) return;
                // Unless bUnlockIfMineOnly is set, another session's lock is removed too.
                if ((int)hDocInfo2Int[di] != SessionID)
                    if (bUnlockIfMineOnly) return;
                hDocInfo2Int.Remove(di);
            }
        }
        #endregion IDMServer Members

        #region IDMEncapsulator
        /// <summary>
        /// User name
        /// </summary>
        public string UserName
        {
            get
            {
                // Returns an empty string, not an exception, when the caller has no session.
                // SessionID itself still throws if no ContextData is attached.
                if (!hInt2UserInfo.ContainsKey(SessionID))
                    return string.Empty;
                return ((UserInfo)hInt2UserInfo[SessionID]).sUserName;
            }
        }
        public string UserOU
        {
            get
            {
                if (!hInt2UserInfo.ContainsKey(SessionID))
                    return string.Empty;
                return ((UserInfo)hInt2UserInfo[SessionID]).sUserOU;
            }
        }
        /// <summary>
        /// Indicate the logged in status
        /// </summary>
        public bool IsLoggedIn
        {
            get { return hInt2UserInfo.ContainsKey(SessionID); }
        }

        /// <summary>
        /// Logged in checking
        /// </summary>                           
        public bool CheckPermission(string permissionName)
        {
            // Returns false for callers without a session, before any per-user check.
            if (!IsLoggedIn)
                return false;

            return ((UserInfo)hInt2UserInfo[SessionID]).CheckPermission(permissionName);
        }
        #endregion IDMEncapsulator

        #region Utility
        /// <summary>
        /// Clean-up user data based on this user sid
        /// </summary>
        /// <param name="sessionID">user's sid to remove</param>
        private void DelUser(int sessionID)
        {
            // Ignores sessions already removed, so DelUser can run twice for the same id.
            if (!hInt2UserInfo.ContainsKey(sessionID))
                return;

            // Keys are collected first because a Hashtable cannot be modified while it is being
            // enumerated.
            if (hDocInfo2Int.Count > 0)
            {
                // remove documents
                ArrayList al = new ArrayList();

                foreach (DictionaryEntry de in hDocInfo2Int)
                {
                    if ((int)de.Value == sessionID)
                        al.Add(de.Key);
                }

                foreach (DocumentInfo di in al)
                    hDocInfo2Int.Remove(di);
            }

            // remove user
            hInt2UserInfo.Remove(sessionID);
        }

        /// <summary>
        /// Creates a non-negative session id from a cryptographic random source
        /// </summary>
        private int NextSessionID()
        {
            // Masking with int.MaxValue clears the sign bit, giving 0..int.MaxValue. For example,
            // bytes that decode to -1 become 2147483647.
            byte[] bytes = new byte[4];
            randGenerator.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        /// <summary>
        /// User data 
        /// </summary>
        private class UserInfo
        {
            /// <summary>
            /// tTime holds the login or last Ping time. The shown callers read and write it only
            /// while holding the users-table lock.
            /// </summary>
            public string sUserName, sUserOU;
            public DateTime tTime;
            private IPrincipal _ep;

            public UserInfo(string userName, DateTime time, IIdentity identity)
            {
                // The OU is looked up once at login and cached for UserOU.
                IRolesProvider rp = RolesFactory.GetRolesProvider();
                sUserOU = rp.GetOu(userName);
                sUserName = userName;
                tTime = time;
                // The principal is created with an empty role list.
                _ep = new GenericPrincipal(identity, new String[0]);
            }


            public bool CheckPermission(string permission)
            {
                return true;
            }
        }

        /// <summary>
        /// Document data
        /// </summary>
        private class DocumentInfo
        {
            /// <summary>
            /// Read-only because instances serve as Hashtable keys, and changing either field would
            /// break lookup.
            /// </summary>
            public readonly string sEntityID;
            public readonly MiddleTier.ID iDocumentID;

            public DocumentInfo(string sEntityID, MiddleTier.ID iDocumentID)
            {
                this.sEntityID = sEntityID;
                this.iDocumentID = iDocumentID;
            }
            public override bool Equals(object o)
            {
                try
                {
                    return (iDocumentID == ((DocumentInfo)o).iDocumentID &&
                        sEntityID == ((DocumentInfo)o).sEntityID);
                }
                catch { return false; }
            }
            /// <summary>
            /// Hashes on the document id only. Equal ids from different entities share a bucket and
            /// are told apart by Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return iDocumentID.ToInt();
            }
        }

        // Static, so every instance (one a call when the server runs in-process) sees the same
        // sessions; the calls lock the users table, not the instance.
        private static Hashtable hDocInfo2Int = new Hashtable(); // hashtable of DocumentInfo to int.
        /// <summary>
        /// Its monitor also guards hDocInfo2Int, which has no lock of its own. Lock hInt2UserInfo
        /// before touching either table.
        /// </summary>
        private static Hashtable hInt2UserInfo = new Hashtable(); // hashtable of int to UserInfo
        /// <summary>
        /// Belongs to each instance, unlike the tables. It draws session ids only inside the
        /// users-table lock.
        /// </summary>
        private RandomNumberGenerator randGenerator = RandomNumberGenerator.Create(); // random number generator         
        #endregion Utility

        #region IDMServer Members

        /// <summary>
        /// Session ID
        /// </summary>
        private int SessionID
        {
            get
            {
                // get the context data if present
                ContextData contextData = CallContext.GetData("ContextData") as ContextData;
                // The session id travels in the remoting call context under "ContextData". Every
                // member that uses SessionID throws if the caller did not attach it.
                if (contextData == null)
                    throw new Exception("Invalid context data!");

                return contextData.SessionID;
            }
        }

        #endregion

        #region IDMServer Members

        /// <summary>
        /// Read directly from the roles provider, with no session required.
        /// </summary>
        public cyteTra.Security.Roles.RoleInfo[] GetAllRoles()
        {
            IRolesProvider rp = RolesFactory.GetRolesProvider();
            return rp.GetAllRoles();
        }

        public cyteTra.Security.Roles.UserInfo[] GetAllUsers()
        {
            IRolesProvider rp = RolesFactory.GetRolesProvider();
            return rp.GetAllUsers();
        }

        #endregion

        #region IDMServer Members


        /// <summary>
        /// Gets the transaction from the configured provider; no login is checked here.
        /// </summary>
        public ITransaction GetNewTransaction()
        {
            return MiddleTier.TransactionProviderFactory.GetTransactionProvider().GetTransaction();
        }

        #endregion
    }
}
