using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Xml;

namespace DBConfigMgr
{
	/// <summary>
	/// The licence part of the config file.
	/// </summary>
	public struct LicenseConfigurationParameters
	{
		public string licenseType;
	}

	/// <summary>
	/// The application options of the config file.
	/// </summary>
	public struct ApplicationOptionParameters
	{
		public string storeHeaders;
	}

	/// <summary>
	/// Reads and writes the config file: the database connection, the licence type and the header option. The file is
	/// read anew on each call, so a changed file takes effect at once.
	/// </summary>
	public class ConfigMgr
	{
		private string configPath;

		public ConfigMgr(string configPath)
		{
			this.configPath = configPath;
		}

		public static string MakeConnectionString(string server, string database, string user, string password)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = server;
			builder.InitialCatalog = database;
			builder.UserID = user;
			builder.Password = password;
			return builder.ConnectionString;
		}

		public string GetConnectionString()
		{
			XmlElement database = GetElement("database");
			return MakeConnectionString(database.GetAttribute("server"), database.GetAttribute("name"), database.GetAttribute("user"), database.GetAttribute("password"));
		}

		public LicenseConfigurationParameters GetLicenseConfigurationParameters()
		{
			LicenseConfigurationParameters license = new LicenseConfigurationParameters();
			license.licenseType = GetElement("license").GetAttribute("type");
			return license;
		}

		public ApplicationOptionParameters GetApplicationOptionParameters()
		{
			ApplicationOptionParameters options = new ApplicationOptionParameters();
			options.storeHeaders = GetElement("options").GetAttribute("storeHeaders");
			return options;
		}

		/// <summary>
		/// Writes the config file with the given settings. The licence type of the file is kept; a new or unreadable file
		/// gets the trial one.
		/// </summary>
		public void Save(string server, string database, string user, string password, string storeHeaders)
		{
			string licenseType = "trial";
			try
			{
				licenseType = GetLicenseConfigurationParameters().licenseType;
			}
			catch (ConfigurationErrorsException)
			{
			}
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "\t";
			using (XmlWriter writer = XmlWriter.Create(configPath, settings))
			{
				writer.WriteStartElement("configuration");
				writer.WriteStartElement("database");
				writer.WriteAttributeString("server", server);
				writer.WriteAttributeString("name", database);
				writer.WriteAttributeString("user", user);
				writer.WriteAttributeString("password", password);
				writer.WriteEndElement();
				writer.WriteStartElement("license");
				writer.WriteAttributeString("type", licenseType);
				writer.WriteEndElement();
				writer.WriteStartElement("options");
				writer.WriteAttributeString("storeHeaders", storeHeaders);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}

		private XmlElement GetElement(string name)
		{
			XmlDocument document = new XmlDocument();
			try
			{
				document.Load(configPath);
			}
			catch (System.Exception ex)
			{
				throw new ConfigurationErrorsException(string.Format("Unable to read the config file: {0}", ex.Message), ex);
			}
			XmlElement element = document.DocumentElement[name];
			if (element == null)
			{
				throw new ConfigurationErrorsException(string.Format("The config file has no {0} element.", name), configPath, 0);
			}
			return element;
		}
	}
}
