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
	  /// Public so that the caller can read the entered name after ShowDialog returns.
	  /// </summary>
	  public System.Windows.Forms.TextBox txName;
	  private MenuItem menuItem1;
	  private MenuItem menuItem2;
	  
		/// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
		    	this.mainMenu1 = new System.Windows.Forms.MainMenu();
		    	this.menuItem1 = new System.Windows.Forms.MenuItem();
		    	this.menuItem2 = new MenuItem();
		    	this.lbName = new System.Windows.Forms.Label();
		    	this.txName = new System.Windows.Forms.TextBox();
		    	this.SuspendLayout();
		    	// 
		    	// mainMenu1
		    	// 
		    	this.mainMenu1.MenuItems.Add(this.menuItem1);
		    	this.mainMenu1.MenuItems.Add(this.menuItem2);
		    	// 
		    	// menuItem1
		    	// 
		    	this.menuItem1.Text = "OK";
		    	this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
		    	// 
		    	// menuItem2
		    	// 
		    	this.menuItem2.Text = "Cancel";
		    	this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);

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
			// The designer texts are replaced with resource strings after InitializeComponent.
			Menu = mainMenu1;
			this.lbName.Text = ObtaTix.Properties.Resources.TabNameLabel;
			this.menuItem1.Text = ObtaTix.Properties.Resources.OK;
			this.menuItem2.Text = ObtaTix.Properties.Resources.Cancel;
		}
	  
		private void fmAddTab_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult closes the modal dialog, and ShowDialog returns this value.
			this.DialogResult = DialogResult.OK;
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
  }
}
