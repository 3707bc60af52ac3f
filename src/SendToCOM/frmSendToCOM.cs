/*
 * Shows a small form for choosing a COM port number from 1 to 4 and storing it as the ComPort
 * string under HARDWARE\DEVICEMAP\TOUCH in HKEY_LOCAL_MACHINE. On load it reads the current value
 * through CReg.UtilRegistry and selects the matching list entry. The Set button writes "COMn:"
 * back and, if the user confirms, flushes the registry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SendToCOM
{
	public class frmSendToCOM : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ComboBox cmbPort;
		private System.Windows.Forms.Label labPort;
		private System.Windows.Forms.Button btSetCOM;
		private System.Windows.Forms.Panel pnlCOMStatus;
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
   				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.cmbPort = new System.Windows.Forms.ComboBox();
			this.labPort = new System.Windows.Forms.Label();
			this.btSetCOM = new System.Windows.Forms.Button();
			this.pnlCOMStatus = new System.Windows.Forms.Panel();
			this.pnlCOMStatus.SuspendLayout();
			this.SuspendLayout();
			// 
			// cmbPort
			// 
			this.cmbPort.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Regular);
			this.cmbPort.Items.Add("1");
			this.cmbPort.Items.Add("2");
			this.cmbPort.Items.Add("3");
			this.cmbPort.Items.Add("4");
			this.cmbPort.Location = new System.Drawing.Point(13, 31);
			this.cmbPort.Name = "cmbPort";
			this.cmbPort.Size = new System.Drawing.Size(88, 19);
			this.cmbPort.TabIndex = 28;
			// 
			// labPort
			// 
			this.labPort.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Regular);
			this.labPort.Location = new System.Drawing.Point(13, 11);
			this.labPort.Name = "labPort";
			this.labPort.Size = new System.Drawing.Size(75, 15);
			this.labPort.Text = "COM Port";
			this.labPort.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// btSetCOM
			// 
			this.btSetCOM.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Regular);
			this.btSetCOM.Location = new System.Drawing.Point(121, 31);
			this.btSetCOM.Name = "btSetCOM";
			this.btSetCOM.Size = new System.Drawing.Size(78, 23);
			this.btSetCOM.TabIndex = 38;
			this.btSetCOM.Text = "Set";
			this.btSetCOM.Click += new System.EventHandler(this.btSetCOM_Click);
			// 
			// pnlCOMStatus
			// 
			this.pnlCOMStatus.Controls.Add(this.btSetCOM);
			this.pnlCOMStatus.Controls.Add(this.labPort);
			this.pnlCOMStatus.Controls.Add(this.cmbPort);
			this.pnlCOMStatus.Location = new System.Drawing.Point(3, 0);
			this.pnlCOMStatus.Name = "pnlCOMStatus";
			this.pnlCOMStatus.Size = new System.Drawing.Size(231, 61);
			// 
			// frmSendToCOM
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.Silver;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(235, 67);
			this.Controls.Add(this.pnlCOMStatus);
			this.Location = new System.Drawing.Point(20, 20);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmSendToCOM";
			this.Text = "Set COM Port (ELO)";
			this.Load += new System.EventHandler(this.frmSendToCOM_Load);
			this.pnlCOMStatus.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		public frmSendToCOM()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// A failed read leaves strCOMPort empty, which takes the else branch and selects "4".
		/// </summary>
		private void frmSendToCOM_Load(object sender, EventArgs e)
		{
			int iCOMPort = 0;
			string strCOMPort = "";

			CReg.UtilRegistry.GetValue(
				@"HARDWARE\DEVICEMAP\TOUCH",
				"ComPort",
				ref( strCOMPort ) );

			if( strCOMPort.IndexOf( "COM" ) >= 0 )
			{
				// Takes the number after index 3, up to the colon. "COM2:" gives 2, which selects
				// list index 1; a port that is not in the list selects the last entry, "4".
				int.TryParse( strCOMPort.Substring( 3 ).TrimEnd( ':' ), out iCOMPort );

				cmbPort.SelectedIndex = ( iCOMPort >= 1 && iCOMPort <= cmbPort.Items.Count ) ? iCOMPort - 1 : 3;
			}
			else
			{
				cmbPort.SelectedIndex = 3;
			}
		}

		#region COM-Status
		/// <summary>
		/// Builds the value as "COM", the number and a colon, so 2 gives "COM2:", the shape the
		/// load handler parses.
		/// </summary>
		private void btSetCOM_Click(object sender, System.EventArgs e)
		{
			// Text that is empty or not a number changes nothing.
			int iCOMPort;
			if( !int.TryParse( cmbPort.Text, out iCOMPort ) )
			{
				return;
			}
			string strCOMPort = "COM" + iCOMPort + ":";

			// Shows the value that is about to be written.
			System.Windows.Forms.MessageBox.Show( strCOMPort );
			if( !CReg.UtilRegistry.SetValue(
				@"HARDWARE\DEVICEMAP\TOUCH",
				"ComPort",
				strCOMPort ) )
			{
				MessageBox.Show( "COM Port not changed!", "Warning !" );
				return;
			}

			// Answering Yes flushes the hive; No leaves the new value written but not flushed.
			DialogResult res = MessageBox.Show( "COM Port Changed!", "Warning !", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1 );

			if( res == DialogResult.Yes )
			{
				CReg.UtilRegistry.RegSave();
			}
		}
		#endregion
	}
}
