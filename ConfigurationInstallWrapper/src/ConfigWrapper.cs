using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows.Forms;

using Microsoft.Win32;

namespace ConfigurationInstallWrapper
{

	/// <summary>
	/// Picked up by the installer tooling because of RunInstaller(true); Install runs the base
	/// steps first, then the configuration dialog.
	/// </summary>
	[RunInstaller(true)]
	public class ConfigWrapper : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Override the Install method. Runs the configuration tool after the base install.
		/// </summary>
		/// <param name="stateSaver">passed param</param>
		public override void Install(IDictionary stateSaver)
		{
			base.Install (stateSaver);
		
			//Start the configuration tool.
			this.StartConfigTool();
		
		}
		/// <summary>
		/// Override the uninstall method.
		/// </summary>
		/// <param name="savedState">passed param</param>
		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall (savedState);
		}

		/// <summary>
		/// Override the rollback method.
		/// </summary>
		/// <param name="savedState">passed param</param>
		public override void Rollback(IDictionary savedState)
		{
			base.Rollback (savedState);
		}

		/// <summary>
		/// Reads the install mode from the registry and shows the configuration tool.
		/// The install is stopped if the user does not complete the configuration.
		/// </summary>
		private void StartConfigTool()
		{
			string install = null;

			try
			{
				//Find out what mode we are in, server or desktop install mode. Need to know if install tab enabled or not.
				install = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Norreto Enterprises\\SMTP Analyzer", "InstallServer", null).ToString();
			}
			catch(Exception installException)
			{
				// A missing InstallServer value makes ToString throw on null, so the install stops
				// here rather than defaulting to a mode.
				throw installException;
			}

            // Only the exact string "1" enables the install tab; any other value keeps desktop
            // mode.
            bool disableInstall = true;

            if (install == "1")
            {
                disableInstall = false;
            }

			DBConfigure.frmDB db = new DBConfigure.frmDB(true, disableInstall);

			try
			{
				//show the dialog box. Blocks until user it done.
				DialogResult rs = db.ShowDialog();
				// Closing or cancelling the dialog counts as not OK, so it aborts the install like
				// an explicit cancel.
				if(rs != DialogResult.OK)
				{
					//stop the install if user cancels the config tool.
					throw new InstallException("Valid configuration information was not provided.");
				}
			}
			catch(InstallException installException)
			{
				throw installException;
			}
			catch(Exception ex)
			{
				// Other dialog failures are wrapped as InstallException so the installer treats
				// them as an install failure too.
				throw new InstallException(ex.Message, ex);
			}
			finally
			{
				db.Dispose();
			}

			EventLog.WriteEntry("smtpanalyzer", "Leaving StartConfigTool");

		}

		private string GetInstallDirectory()
		{
			try
			{
				//Get installation folder.
				return Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Norreto Enterprises\\SMTP Analyzer", "Installation Folder", null).ToString();
			}
			catch(Exception installException)
			{
				throw installException;
			}

		}

	}//end class

}//end namespace
