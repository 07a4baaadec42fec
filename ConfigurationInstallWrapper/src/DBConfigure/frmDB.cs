/*
 * Shows a fixed-size dialog with a Database tab and an Install tab, and reports every problem on
 * the status line while the dialog stays open. OK checks the server, database and user fields,
 * reads the installation folder from the registry, and writes Config.xml there through
 * ConfigMgr.Save. Only a successful save sets DialogResult and closes the dialog. The Install
 * tab's button reads the embedded Schema.sql and runs it as one command on a connection built from
 * the same fields.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.Win32;

using DBConfigMgr;

namespace DBConfigure
{
	/// <summary>
	/// The database configuration dialog: collects the database settings and the header option and saves them to the
	/// config file in the installation folder. Its install tab creates the tables from the shipped schema.
	/// </summary>
	public class frmDB : Form
	{
		private bool fromInstaller;
		private TextBox txtServer = new TextBox();
		private TextBox txtDatabase = new TextBox();
		private TextBox txtUser = new TextBox();
		private TextBox txtPassword = new TextBox();
		private CheckBox chkStoreHeaders = new CheckBox();
		private Label lblStatus = new Label();

		/// <param name="fromInstaller">kept as the caller passes it</param>
		/// <param name="disableInstall">true leaves the install tab disabled</param>
		public frmDB(bool fromInstaller, bool disableInstall)
		{
			this.fromInstaller = fromInstaller;
			Text = "Database configuration";
			ClientSize = new Size(380, 250);
			FormBorderStyle = FormBorderStyle.FixedDialog;

			TabPage tabDatabase = new TabPage("Database");
			AddField(tabDatabase, "Server:", txtServer, 0);
			AddField(tabDatabase, "Database:", txtDatabase, 1);
			AddField(tabDatabase, "User:", txtUser, 2);
			AddField(tabDatabase, "Password:", txtPassword, 3);
			txtPassword.PasswordChar = '*';
			chkStoreHeaders.Text = "Store message headers";
			// The name "Headers" is what a lookup with Controls.Find uses to reach this check box.
			chkStoreHeaders.Name = "Headers";
			chkStoreHeaders.SetBounds(100, 130, 250, 24);
			tabDatabase.Controls.Add(chkStoreHeaders);

			TabPage tabInstall = new TabPage("Install");
			// The name lets this tab be found by Controls.Find, and its Enabled state shows
			// whether the caller passed disableInstall.
			tabInstall.Name = "tabInstall";
			tabInstall.Enabled = ! disableInstall;
			Button btnCreateTables = new Button();
			btnCreateTables.Text = "Create the tables on this server";
			btnCreateTables.SetBounds(10, 10, 250, 28);
			btnCreateTables.Click += new EventHandler(btnCreateTables_Click);
			tabInstall.Controls.Add(btnCreateTables);

			TabControl tabs = new TabControl();
			tabs.SetBounds(5, 5, 370, 190);
			tabs.TabPages.AddRange(new TabPage[] { tabDatabase, tabInstall });
			lblStatus.SetBounds(5, 200, 370, 18);
			Button btnOK = new Button();
			btnOK.Text = "OK";
			btnOK.SetBounds(210, 220, 80, 26);
			btnOK.Click += new EventHandler(btnOK_Click);
			Button btnCancel = new Button();
			btnCancel.Text = "Cancel";
			btnCancel.SetBounds(295, 220, 80, 26);
			// This DialogResult closes the modal dialog with Cancel without any handler, while OK
			// closes it only when btnOK_Click sets DialogResult.
			btnCancel.DialogResult = DialogResult.Cancel;
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			Controls.AddRange(new Control[] { tabs, lblStatus, btnOK, btnCancel });
		}

		/// <summary>
		/// Each row sits 28 pixels below the last, so row 2 puts the label at y 68 and the box at y
		/// 66.
		/// </summary>
		private void AddField(TabPage page, string caption, TextBox box, int row)
		{
			Label label = new Label();
			label.Text = caption;
			label.SetBounds(10, 12 + row * 28, 85, 20);
			// "Server:" becomes "Server", and that name is used both by CheckFields' message and
			// by Controls.Find.
			box.Name = caption.TrimEnd(':');
			box.SetBounds(100, 10 + row * 28, 250, 20);
			page.Controls.AddRange(new Control[] { label, box });
		}

		/// <summary>
		/// False, with a message, while the server, the database or the user is empty.
		/// </summary>
		private bool CheckFields()
		{
			// The fields are checked in order, and the first one that is blank or only spaces
			// stops the check, so only one message shows at a time. The password may be empty.
			foreach (TextBox box in new TextBox[] { txtServer, txtDatabase, txtUser })
			{
				if (box.Text.Trim() == "")
				{
					// For the database field this gives "Please enter the database.".
					lblStatus.Text = string.Format("Please enter the {0}.", box.Name.ToLower());
					box.Focus();
					return false;
				}
			}
			return true;
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			if (! CheckFields())
			{
				return;
			}
			try
			{
				// If the registry value is missing, GetValue returns null and ToString throws; the
				// catch below reports that on the status line.
				string installdir = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Norreto Enterprises\\SMTP Analyzer", "Installation Folder", null).ToString();
				ConfigMgr mgr = new ConfigMgr(Path.Combine(installdir, "Config.xml"));
				// Server, database and user are trimmed but the password is kept as typed. The
				// check box becomes the text "yes" or "no".
				mgr.Save(txtServer.Text.Trim(), txtDatabase.Text.Trim(), txtUser.Text.Trim(), txtPassword.Text, chkStoreHeaders.Checked ? "yes" : "no");
				// Setting DialogResult on a modal form closes it, so this is reached only after
				// the file was written.
				DialogResult = DialogResult.OK;
			}
			catch (System.Exception ex)
			{
				lblStatus.Text = string.Format("The configuration was not saved: {0}", ex.Message);
			}
		}

		private void btnCreateTables_Click(object sender, EventArgs e)
		{
			if (! CheckFields())
			{
				return;
			}
			SqlConnection conn = null;
			try
			{
				// GetManifestResourceStream gives null when no resource has this exact name, and
				// the StreamReader then throws, which is caught below.
				string schema = new StreamReader(GetType().Assembly.GetManifestResourceStream("Schema.sql")).ReadToEnd();
				conn = new SqlConnection(ConfigMgr.MakeConnectionString(txtServer.Text.Trim(), txtDatabase.Text.Trim(), txtUser.Text.Trim(), txtPassword.Text));
				conn.Open();
				SqlCommand cmd = conn.CreateCommand();
				cmd.CommandText = schema;
				cmd.ExecuteNonQuery();
				lblStatus.Text = "The tables were created.";
			}
			catch (System.Exception ex)
			{
				lblStatus.Text = string.Format("The tables were not created: {0}", ex.Message);
			}
			finally
			{
				// conn is still null when reading the schema or building the connection failed, so
				// there is nothing to close.
				if (conn != null)
				{
					conn.Close();
				}
			}
		}
	}
}
