using System;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
	/// <summary>
	/// General singleton implementation.
	/// </summary>
	/// <typeparam name="T">The type that is being managed as a singleton</typeparam>
	class Single<T> where T : new()
	{
		/// <summary>
		/// The access point for the singleton instance.  The instance is constructed under
		/// the lock on first access, or again after it has been released.
		/// </summary>
		public static T instance
		{
			get
			{
				FunctionTrace funcLog = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
				
				// The check outside the lock lets every access after creation return without
				// taking the lock.
				T result = m_instance;
				if (result == null)
				{
					// If we haven't constructed it yet, lock the singleton
					lock (m_lock)
					{
						// Once we're in the lock, construct the instance if we haven't already
						if (m_instance == null)
						{
							funcLog.Log("Create");
							// Construction stays inside the lock and behind the second check, so
							// threads racing past the outer check still create only one instance.
							m_instance = new T();
						}
						result = m_instance;
					}
				}

				funcLog.Exit();
				return result;
			}
		}

		/// <summary>
		/// Lock the singleton and release the managed instance. 
		/// </summary>
		public static void release()
		{
		    FunctionTrace funcLog = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);

			// Taking the same lock as the getter keeps release from interleaving with
			// construction.
			lock (m_lock)
			{
				if (m_instance != null)
				{
					funcLog.Log("Destroy");
					// After this reset, the next access to instance constructs a fresh object.
					m_instance = default(T);
				}
			}

			funcLog.Exit();
		}

		/// <summary>
		/// The lock to make this class safe accross multiple threads
		/// </summary>
		private static Lock m_lock = new Lock();
		/// <summary>
		/// Underlining instance for the singleton.
		/// </summary>
		private static T m_instance = default(T);
	}		
}
