using System;
using System.Collections;

namespace ManagedSinks
{
	/// <summary>
	/// The remote server's address of each open SMTP session, keyed by the session object.
	/// </summary>
	public class SessionDictionary
	{
		private Hashtable sessions = Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// Records the session's address; a session that is already recorded throws ArgumentException.
		/// </summary>
		public void Add(object session, string ip)
		{
			sessions.Add(session, ip);
		}

		/// <summary>
		/// The session's address, or null when none is recorded.
		/// </summary>
		public string GetIP(object session)
		{
			return (string)sessions[session];
		}

		public void Remove(object session)
		{
			sessions.Remove(session);
		}
	}
}
