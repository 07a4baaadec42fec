/*
 * Runs ConfigWrapper.Install as installutil would, against a fresh temporary folder named in the
 * registry. A WinForms timer is started before Install so that its ticks arrive on the message
 * loop of the dialog Install shows. The timer hands the first open form to the test, which fills
 * in fields by control name and clicks OK or Cancel. The tests then check the written Config.xml,
 * or that none was written.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

using ConfigurationInstallWrapper;
using DBConfigMgr;

namespace BackEnd.Tests
{
	/// <summary>
	/// The installer as installutil runs it: the configuration dialog is driven from a timer on its own message loop.
	/// </summary>
	public class InstallerTests
	{
		private const string Key = "HKEY_LOCAL_MACHINE\\Software\\Norreto Enterprises\\SMTP Analyzer";
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder and its own
		/// Config.xml.
		/// </summary>
		private string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public InstallerTests()
		{
			Directory.CreateDirectory(folder);
			Registry.SetValue(Key, "Installation Folder", folder);
		}

		private static void Install(string installServer, Action<Form> useDialog)
		{
			// These tests use "1" for an enabled install tab and "0" for a disabled one; removing
			// the value makes Install throw.
			Registry.SetValue(Key, "InstallServer", installServer);
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				if (Application.OpenForms.Count > 0)
				{
					// The timer is stopped first so the dialog is handed over only once, even
					// though the delegate runs inside its loop.
					timer.Stop();
					useDialog(Application.OpenForms[0]);
				}
			};
			timer.Start();
			ConfigWrapper wrapper = new ConfigWrapper();
			wrapper.Context = new InstallContext();
			wrapper.Install(new Hashtable());
		}

		private static Control Field(Form dialog, string name)
		{
			// The true argument searches inside the tab pages; a name that no control has throws
			// an index error.
			return dialog.Controls.Find(name, true)[0];
		}

		[Fact]
		public void InstallWithoutInstallServerThrows()
		{
			// With false, DeleteValue also succeeds when the value is already absent.
			Registry.LocalMachine.OpenSubKey("Software\\Norreto Enterprises\\SMTP Analyzer", true).DeleteValue("InstallServer", false);
			ConfigWrapper wrapper = new ConfigWrapper();
			wrapper.Context = new InstallContext();
			Assert.Throws<NullReferenceException>(() => wrapper.Install(new Hashtable()));
		}

		[Fact]
		public void OkWritesTheConfigFileThatConfigMgrReads()
		{
			bool installTabEnabled = false;
			Install("1", delegate(Form dialog)
			{
				installTabEnabled = Field(dialog, "tabInstall").Enabled;
				Field(dialog, "Server").Text = "127.0.0.1,1500";
				Field(dialog, "Database").Text = "maillog";
				Field(dialog, "User").Text = "sa";
				Field(dialog, "Password").Text = "secret";
				((CheckBox)Field(dialog, "Headers")).Checked = true;
				dialog.AcceptButton.PerformClick();
			});
			Assert.True(installTabEnabled);
			ConfigMgr mgr = new ConfigMgr(Path.Combine(folder, "Config.xml"));
			// This is the form SqlConnectionStringBuilder gives for the four typed values,
			// password included.
			Assert.Equal("Data Source=127.0.0.1,1500;Initial Catalog=maillog;User ID=sa;Password=secret", mgr.GetConnectionString());
			// The folder has no earlier file, so Save writes the trial licence.
			Assert.Equal("trial", mgr.GetLicenseConfigurationParameters().licenseType);
			Assert.Equal("yes", mgr.GetApplicationOptionParameters().storeHeaders);
		}

		[Fact]
		public void EmptyServerKeepsTheDialogOpenAndCancelStopsTheInstall()
		{
			bool installTabEnabled = true;
			bool stayedOpen = false;
			Assert.Throws<InstallException>(() => Install("0", delegate(Form dialog)
			{
				installTabEnabled = Field(dialog, "tabInstall").Enabled;
				Field(dialog, "Database").Text = "maillog";
				Field(dialog, "User").Text = "sa";
				dialog.AcceptButton.PerformClick();
				// With the server empty, CheckFields stops OK, so the dialog is still visible and
				// DialogResult is still None.
				stayedOpen = dialog.Visible && dialog.DialogResult == DialogResult.None;
				dialog.CancelButton.PerformClick();
			}));
			Assert.False(installTabEnabled);
			Assert.True(stayedOpen);
			Assert.False(File.Exists(Path.Combine(folder, "Config.xml")));
		}
	}
}
