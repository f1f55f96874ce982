/*
 * Picks a transaction provider by the type name in the "TransactionProvider" service setting,
 * resolved in the executing assembly. Any failure falls back to NotImplementedTransactionProvider,
 * whose transaction is null. CustomTransaction opens a connection from the "ConnectionRef" setting
 * and must have BeginTransaction called before Commit or Rollback. Each of these returns the
 * caught exception, or null on success.
 */
using System;
using System.Reflection;
using cyteTra.Common;
using System.Data;
using Infoworld.Configuration;
using cyteTra.AdapterRepository;
namespace cyteTra.MiddleTier
{
	public  class TransactionProviderFactory
	{
		public static TransactionProvider GetTransactionProvider()
		{

			TransactionProvider provider = null;
			try
			{
				// An unknown name makes GetType return null, so CreateInstance throws and the
				// catch below selects the fallback.
				Type providerType = Assembly.GetExecutingAssembly().GetType(ConfigurationManager.ServiceAppSettings["TransactionProvider"]);
				provider =(TransactionProvider)Activator.CreateInstance(providerType);
			}
			catch
			{
				provider = new NotImplementedTransactionProvider();
			}
			return provider;

		}
	}

	public abstract class TransactionProvider 
	{
		public abstract ITransaction GetTransaction();
	}

	public class NotImplementedTransactionProvider : TransactionProvider
	{
		public override ITransaction GetTransaction()
		{
			return null;
		}

	}

	public class CustomTransactionProvider : TransactionProvider {
		public override ITransaction GetTransaction()
		{
			return new CustomTransaction();
		}
	}

	public class CustomTransaction : MarshalByRefObject, ITransaction {
		IDbConnection conn;
		IDbTransaction tran;
		internal CustomTransaction(){}
		public Exception BeginTransaction()
		{
			Exception retE = null;
			try 
			{
				conn = Util.GetConnection(int.Parse(ConfigurationManager.ServiceAppSettings["ConnectionRef"]));
				conn.Open();
				tran = conn.BeginTransaction();
			}
			catch (Exception ex) 
			{
				retE = ex;
				// A failure while closing is swallowed so the original exception is what gets
				// returned.
				try { conn.Close();	}
				catch {}
			}
			return retE;
			
		}

		public Exception Commit()
		{
			Exception retE = null;
			try 
			{
				tran.Commit();
			}
			catch (Exception ex) 
			{
				retE = ex;
				// A failed commit is followed by a rollback attempt, and the connection is closed
				// in finally on both paths.
				try { tran.Rollback(); }
				catch {}
			}
			finally 
			{
				try { conn.Close();	}
				catch {}
			}
			return retE;
		}

		public Exception Rollback()
		{
			Exception retE = null;
			try 
			{
				tran.Rollback();
			}
			catch (Exception ex) 
			{
				retE = ex;
			}
			finally 
			{
				try { conn.Close();	}
				catch {}
			}
			return retE;		
		}

		public IDbTransaction DbTransaction {
			get {return tran;}
		}

		public IDbConnection Connection {
			get {return conn;}
		}
	}
}
