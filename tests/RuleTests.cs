/*
 * Tests the day counter, the session map and ConfigMgr directly, without a database.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

using DBConfigMgr;
using ManagedSinks;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
	public class RuleTests
	{
		[Fact]
		public void CounterStartsAgainOnANewDay()
		{
			MessageCounter counter = new MessageCounter(new DateTime(2026, 3, 1));
			counter.Increment(new DateTime(2026, 3, 1, 10, 0, 0));
			counter.Increment(new DateTime(2026, 3, 1, 23, 0, 0));
			Assert.Equal(2, counter.GetCount());
			// Midnight of 2 March is a new date, so the count resets to 0 and is then incremented
			// to 1.
			counter.Increment(new DateTime(2026, 3, 2));
			Assert.Equal(1, counter.GetCount());
		}

		[Fact]
		public void SessionDictionaryRefusesASecondAddAndForgetsARemovedSession()
		{
			SessionDictionary sessions = new SessionDictionary();
			object session = new object();
			sessions.Add(session, "127.0.0.9");
			// The second Add throws and leaves the first address in place, as the next assert
			// shows.
			Assert.Throws<ArgumentException>(() => sessions.Add(session, "127.0.0.10"));
			Assert.Equal("127.0.0.9", sessions.GetIP(session));
			sessions.Remove(session);
			Assert.Null(sessions.GetIP(session));
		}

		[Fact]
		public void ConfigMgrReadsTheShippedSample()
		{
			// The relative path reads the sample Config.xml from the test's working folder.
			ConfigMgr mgr = new ConfigMgr("Config.xml");
			Assert.Equal("Data Source=127.0.0.1,1433;Initial Catalog=maillog;User ID=sa;Password=sa", mgr.GetConnectionString());
			Assert.Equal("trial", mgr.GetLicenseConfigurationParameters().licenseType);
			Assert.Equal("no", mgr.GetApplicationOptionParameters().storeHeaders);
		}

		[Fact]
		public void ConfigMgrRefusesAMalformedFile()
		{
			string path = Path.GetTempFileName();
			// The XML is cut off, so Load fails and GetElement rethrows the failure as
			// ConfigurationErrorsException.
			File.WriteAllText(path, "<configuration><database server=");
			Assert.Throws<ConfigurationErrorsException>(() => new ConfigMgr(path).GetConnectionString());
		}
	}
}
