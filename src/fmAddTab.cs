/*
 * Modal dialog asking for a tab name. The OK and Cancel items set DialogResult, which closes the
 * dialog, and the caller then reads the public txName text. The constructor replaces the
 * designer's literal captions with resource strings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ObtaTix
{
	/// Summary description for fmAddTab.
	public class fmAddTab : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
	  private MainMenu mainMenu1;
	  private Label lbName;
	  /// <summary>
	  /// Public so the caller can read the name after the dialog returns.
	  /// </summary>
	  public System.Windows.Forms.TextBox txName;
	  private MenuItem mnOK;
	  private MenuItem mnCancel;
	  
		/// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
		    	this.mainMenu1 = new System.Windows.Forms.MainMenu();
		    	this.mnOK = new System.Windows.Forms.MenuItem();
		    	this.mnCancel = new MenuItem();
		    	this.lbName = new System.Windows.Forms.Label();
		    	this.txName = new System.Windows.Forms.TextBox();
		    	this.SuspendLayout();
		    	// 
		    	// mainMenu1
		    	// 
		    	this.mainMenu1.MenuItems.Add(this.mnOK);
		    	this.mainMenu1.MenuItems.Add(this.mnCancel);
		    	// 
		    	// mnOK
		    	// 
		    	this.mnOK.Text = "OK";
		    	this.mnOK.Click += new System.EventHandler(this.mnOK_Click);
		    	// 
		    	// mnCancel
		    	// 
		    	this.mnCancel.Text = "Cancel";
		    	this.mnCancel.Click += new System.EventHandler(this.mnCancel_Click);

		    	// 
		    	// lbName
		    	// 
		    	this.lbName.Location = new System.Drawing.Point(21, 46);
		    	this.lbName.Name = "lbName";
		    	this.lbName.Size = new System.Drawing.Size(64, 18);
		    	this.lbName.Text = "Name:";
		    	// 
		    	// txName
		    	// 
		    	this.txName.Location = new System.Drawing.Point(91, 43);
		    	this.txName.Name = "txName";
		    	this.txName.Size = new System.Drawing.Size(90, 21);
		    	this.txName.TabIndex = 1;
		    	// 
		    	// fmAddTab
		    	// 
		    	this.AutoScaleMode = AutoScaleMode.Inherit;
		        this.ClientSize = new System.Drawing.Size(240, 294);
		        this.Controls.Add(this.txName);
		    		this.Controls.Add(this.lbName);
		    		this.KeyPreview = true;
		    		this.MinimizeBox = false;
		    		this.Name = "fmAddTab";
		    		this.Text = "Add Tab";
		    		this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.fmAddTab_KeyDown);
		    		this.ResumeLayout(false);
		  }
	  
		public fmAddTab()
		{
			// Required for Windows Form Designer support
			InitializeComponent();
			// InitializeComponent builds mainMenu1 but never attaches it, so it is attached here.
			Menu = mainMenu1;
			this.lbName.Text = ObtaTix.Properties.Resources.TabNameLabel;
			this.mnOK.Text = ObtaTix.Properties.Resources.OK;
			this.mnCancel.Text = ObtaTix.Properties.Resources.Cancel;
		}
	  
		private void fmAddTab_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}

		private void mnOK_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}

		private void mnCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
  }
}
