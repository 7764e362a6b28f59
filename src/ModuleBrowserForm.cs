/*
 * Main screen listing the user's modules grouped into tabs, shown by an IModuleListController
 * whose container fills the form. Server requests (load modules, add or remove a module or tab,
 * move a module) are XMLRequesters, and most replies are parsed by the delegate from
 * getModulesLoadingDelegate, which rebuilds every tab and restores the default menus. While user
 * modules load, the list is swapped for a progress bar and the menu for a single Cancel item; a
 * failure or a user cancel sends the user back to login through doRelogin, which disposes this
 * form. Choosing a module hides this form behind a detail form until that form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.WindowsCE.Forms;
using ObtaTixLib;

namespace ObtaTix
{
	/// Summary description for ModuleBrowserForm.
	public class ModuleBrowserForm : Form
	{
		/// <summary>
		/// Owns the tab and module view; this form forwards selections and server results to it.
		/// </summary>
		private IModuleListController moduleListController = new TabbedModuleListController();
		private System.ComponentModel.Container components = null;

		private MainMenu mainMenu1;
	/// <summary>
	/// Soft input panel, switched off each time the form is activated.
	/// </summary>
	Microsoft.WindowsCE.Forms.InputPanel inputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
		public ModuleBrowserForm()
		{
			InitializeComponent();
			// A module chosen in the controller's list opens in a detail form through loadModule.
			moduleListController.setListener(delegate(IModuleListController c, Module m) {
						this.loadModule(m);
					}
				);
				Control t = moduleListController.getModulesContainer();
				t.Dock = DockStyle.Fill;
				Controls.Add(t);
				
				setupDefaultMenus();
				
			// On every activation, hide the soft keyboard and focus the list so key presses reach
			// it.
			Activated += delegate(object sender, EventArgs e)
			{
			  inputPanel.Enabled = false;
			  		      t.Focus();
			};
		}
		
		/// <summary>
		/// Replaces the whole menu with a single Cancel item for the duration of a request.
		/// isCancelled is reset here so that only a click on this item sets it, which lets the
		/// listener's CancelInitiated tell whether to return to login.
		/// </summary>
		private void setupCancelMenu(AsynchProcess r, ModuleBrowserForm.ModuleLoadingListener listener)
		{
		  if(Menu == null)
		  {
		    Menu = new MainMenu();
		  }
		  Menu.MenuItems.Clear();
		  MenuItem cancelAll = new MenuItem();
		  cancelAll.Text = ObtaTix.Properties.Resources.Cancel;
		  Menu.MenuItems.Add(cancelAll);	
		  
		  listener.isCancelled = false;
		  
		  cancelAll.Click += delegate(object sender, EventArgs e)
		  {
		    listener.isCancelled = true;
		    r.InitiateCancel();
		  };
		}
		
		/// <summary>
		/// Rebuilds the menu from the cached Next Tab and Options items, so their handlers are
		/// attached only once however often this runs.
		/// </summary>
		private void setupDefaultMenus()
		{
		  if(Menu == null)
		  {
		    Menu = new MainMenu();
		  }
		  Menu.MenuItems.Clear();
		  Menu.MenuItems.Add(getNextTabMenuItem());
		  Menu.MenuItems.Add(GetOptionsMenu());
		}
		
		private MenuItem getNextTabMenuItem()
		{
		  if(mnNextTab == null)
		  {
		    mnNextTab = new MenuItem();
		    mnNextTab.Text = ObtaTix.Properties.Resources.NextTab;
		    mnNextTab.Click += delegate(object sender, EventArgs e)
		    {
		      moduleListController.selectNextTab();
		    };
		  }
		  
		  return mnNextTab;
		}
		
		/// <summary>
		/// Restores the form when a user-module load is cancelled or fails.
		/// </summary>
		private class ModuleLoadingListener : AsynchListenerAdapter
		{
		  private ModuleBrowserForm browser;
		  public bool isCancelled;
		  public ModuleLoadingListener(ModuleBrowserForm mb)
		  {
		    browser = mb;
		  }
		  
		  
		  public override void CancelInitiated (AsynchProcess p, bool isSynchronous)
		  {
		    // Clearing the controls removes the progress bar, which ends the progress thread
		    // because that thread stops once the bar has no parent.
		    Program.WithControl(browser.moduleListController.getModulesContainer(), 
		      delegate()
		      {
		        browser.setupDefaultMenus();
		        browser.Controls.Clear();
		        // Only a cancel started from the Cancel menu item leads back to login.
		        if(isCancelled)
		          browser.doRelogin(false);
		      }
		    );
		  }
		  
		  /// <summary>
		  /// Puts the list back, shows the error and returns to login, disposing this form.
		  /// </summary>
		  public override void Exception(AsynchProcess p)
		  {
		    Program.WithControl(browser.moduleListController.getModulesContainer(), 
		      delegate()
		      {
		        browser.setupDefaultMenus();
		        browser.Controls.Clear();
		        browser.Controls.Add(browser.moduleListController.getModulesContainer());
		        Exception e = p.getException();
		        Program.DisplayErrorMessage(e);		        
		        browser.doRelogin(false);		        
		      }
		    );
		  }
		}
		
		/// <summary>
		/// Shows a progress bar in place of the list and starts the request. A background thread
		/// adds 250 to the bar after each 250 ms sleep until the form's controls are cleared. With
		/// a Maximum of 10000 the value goes 1, 251, … up to 9751 after 39 steps and then stays
		/// there, because 9751 + 250 exceeds 10000.
		/// </summary>
		public void loadUserModulesAsynch()
		{
		  Controls.Remove(moduleListController.getModulesContainer());
		  
		  if(pb == null)
		    pb = new ProgressBar();

		  pb.Width = ClientRectangle.Width;
		  // The HTTP timeout value is used as the bar's full scale.
		  pb.Maximum = Program.getHttpTimeout();
		  pb.Value = 1;
		  
		  Controls.Add(pb);
		  
		  XMLRequester requester = Program.Server.getUserModulesRequest(getModulesLoadingDelegate());
		  ModuleLoadingListener moduleLoadingListener = new ModuleLoadingListener(this);
		  requester.assignListener(moduleLoadingListener);
		  // The Cancel menu is in place before the request starts, so the user can cancel at once.
		  setupCancelMenu(requester, moduleLoadingListener);
		  
		  requester.DoInitiateProcess();
		  Thread t = new Thread(new ThreadStart(
		    delegate()
		    {
		      bool stop = false;
		      // The loop ends only when the bar has been removed from the form, on success, cancel
		      // or failure alike; every check runs on the bar's thread through WithControl.
		      while(!stop)
		      {
		        Program.WithControl(pb,
		          delegate()
		          {
		            if(pb.Parent == null)
		            {
		              stop = true;
		            }
		            else
		            {
		              // A step is taken only if it stays within Maximum, because a Value above
		              // Maximum throws in Windows Forms.
		              if(pb.Value + 250 <= pb.Maximum)
		                pb.Value += 250;
		            }
		          }
		          );
		        Thread.Sleep(250);
		      }
		    }
		  ));
		  
		  t.Start();  
		}

		/// <summary>
		/// Built once and cached. Two Popup handlers refresh the Move submenu and the enabled
		/// states each time the menu opens.
		/// </summary>
		private MenuItem GetOptionsMenu()
		{
		  if(mnOptions == null)
		  {
		        mnOptions = new MenuItem() ;
        			mnOptions.Text = ObtaTix.Properties.Resources.Menu;
        			MenuItem mnAddModule = buildAdd();
        			mnOptions.MenuItems.Add(mnAddModule);			
        			MenuItem mnRemoveModule = buildRemove();
      				mnOptions.MenuItems.Add(mnRemoveModule);
      				MenuItem mnMove = new MenuItem();
      				mnMove.Text = ObtaTix.Properties.Resources.Move;
      				mnMove.Enabled = false;
      				mnOptions.MenuItems.Add(mnMove);
      				
      				mnOptions.Popup += delegate(object sender, EventArgs e)
      				{
      				  // The Move submenu is rebuilt on every popup and lists every tab except the
      				  // selected one. It is enabled only when a module is active and there are at
      				  // least two tabs.
      				  mnMove.MenuItems.Clear();
      				  Tab[] tabs = moduleListController.getTabs();
      				  
      				  mnMove.Enabled = getActiveModule() != null && tabs.Length > 1;
      				  for(int i = 0; i < tabs.Length; i++)
      				  {
      				    if(moduleListController.getSelectedTab() != tabs[i])
      				    {
      				      MenuItem tabItem = new MenuItem();
      				      // Copied into a variable declared inside the loop so each click handler
      				      // keeps its own tab rather than sharing the loop index.
      				      Tab t = tabs[i];
      				      tabItem.Text = tabs[i].DisplayName;
      				      mnMove.MenuItems.Add(tabItem);
      				      tabItem.Click += delegate(object clicked, EventArgs evtClick)
      				      {
      				        // A move is an add to the target tab followed by a remove from the
      				        // source tab. The add reply only inserts the module into the target
      				        // tab on screen. The remove request is issued from that reply, so it
      				        // is never sent if the add fails, and its reply reloads the full list.
      				        Module movedModule = getActiveModule();
      				        // The source is captured at click time, before either request runs.
      				        Tab sourceTab = moduleListController.getSelectedTab();
      				        XMLRequester addRequester = Program.Server.GetAddModuleRequest(t, movedModule, delegate(XmlTextReader unused)
          				          {
          				            Program.WithControl(this, delegate(){
      				              IList<Module> modsForTab = new List<Module>();
      				              modsForTab.Add(movedModule);
      				              moduleListController.addModuleToDisplay(t, modsForTab);
          				              // The source tab is the one that was selected when the item
          				              // was clicked.
          				              XMLRequester removeRequester = Program.Server.GetRemoveModuleRequest(sourceTab, movedModule,
          				              delegate(XmlTextReader reader)
          				              {
          				                Program.WithControl(this, delegate()
          				                {
          				                  Cursor.Current = Cursors.Default;
          				                  getModulesLoadingDelegate()(reader);
          				                });
          				              });
          				              removeRequester.assignListener(new CursorRequestListener(this, ObtaTix.Properties.Resources.ModuleMoveFailedMessage));					      
          				              removeRequester.InitiateProcess();
      				            });
          				          });      
		      					  addRequester.assignListener(new CursorRequestListener(this, ObtaTix.Properties.Resources.ModuleMoveFailedMessage));					      
      				        addRequester.InitiateProcess();
      				      };
      				    }
      				  }
      				};
      				
      				MenuItem mnAddTab = new MenuItem();
      				mnAddTab.Text = ObtaTix.Properties.Resources.AddTab;
      				mnAddTab.Click += new EventHandler(mnAddTab_Click);
      				mnOptions.MenuItems.Add(mnAddTab);
      				
      				MenuItem mnRemoveTab = new MenuItem();
      				mnRemoveTab.Text = ObtaTix.Properties.Resources.RemoveTab;
      				mnRemoveTab.Click += new EventHandler(mnRemoveTab_Click);
      				mnOptions.MenuItems.Add(mnRemoveTab);
      				
      				MenuItem mnSwitchUser = new MenuItem();
      				mnSwitchUser.Text = ObtaTix.Properties.Resources.SwitchUser;
      				mnSwitchUser.Click += delegate (object sender, EventArgs e) {
      				  // A guest is sent to account creation, which is why the item reads Upgrade
      				  // for guests; other users, and no user, return to login.
      				  if(Program.Server.User != null && Program.Server.User.IsGuest)
      				  {
      				    doRelogin(true);
      				  }
      				  else
      				  {
      				    doRelogin(false);
      				  }
      				  };
      				mnOptions.MenuItems.Add(mnSwitchUser);
      				
      				MenuItem mnAbout = getAboutMenu();
      				MenuItem mnTellAFriend = getTellAFriendMenu();
      				
      				
      				// The Remove Tab and Add Module items need a selected tab, since no selection
      				// means the console. Remove Module needs an active module. Every editing item,
      				// plus About and Tell a Friend, needs a signed-in user. For guests the switch
      				// item is relabelled Upgrade Account.
      				mnOptions.Popup += delegate(object sender, EventArgs e) {
      				  mnRemoveTab.Enabled = !isConsoleSelected();
      				  mnRemoveTab.Enabled = mnRemoveTab.Enabled && moduleListController.getSelectedTab() != null;
      				  mnAddModule.Enabled = !isConsoleSelected();
      				  mnRemoveModule.Enabled = getActiveModule() != null;
      				  bool isSignedIn = Program.Server.User != null;
      				  mnRemoveTab.Enabled = mnRemoveTab.Enabled && isSignedIn;
      			  	mnAddModule.Enabled = mnAddModule.Enabled && isSignedIn;
      		  		mnRemoveModule.Enabled = mnRemoveModule.Enabled && isSignedIn;
      				  mnTellAFriend.Enabled = isSignedIn;
      				  mnAbout.Enabled = isSignedIn;
      				  mnAddTab.Enabled = isSignedIn;
      				  if(isSignedIn && Program.Server.User.IsGuest)
      				  {
      				    mnSwitchUser.Text = ObtaTix.Properties.Resources.UpgradeAccount;
      				  }
      				  else
      				  {
      				    mnSwitchUser.Text = ObtaTix.Properties.Resources.SwitchUser;
      				  }
      				};
      				
      				mnOptions.MenuItems.Add(mnTellAFriend);
      				mnOptions.MenuItems.Add(mnAbout);
		    
		  }
		  return mnOptions;
		}
		
		/// <summary>
		/// Shows the main form in new-account or login mode and then disposes this form, so callers
		/// must not use it afterwards.
		/// </summary>
		public void doRelogin(bool createAccount)
		{
		  if(createAccount)
		  {
		    Program.MainForm.setMode(LoginForm.NEW_ACCOUNT, false);
		  }
		  else
		  {
		    Program.MainForm.setMode(LoginForm.LOGIN, false);
		  }
		  Program.MainForm.Show();
		  Dispose();
		}
		
		
		private MenuItem getAboutMenu()
		{
		    MenuItem mnAbout = new MenuItem();
		    mnAbout.Text = ObtaTix.Properties.Resources.About;
  		  mnAbout.Click += new EventHandler(aboutClick);
  		  return mnAbout;
		}
		
		private void aboutClick(object sender, EventArgs e)
		{
		  Program.ShowAbout(this);
		  // Focus goes back to the list after the About form.
		  moduleListController.getModulesContainer().Focus();
		}
		
		private MenuItem getTellAFriendMenu()
		{
		    MenuItem mnTellAFriend = new MenuItem();
		    mnTellAFriend.Text = ObtaTix.Properties.Resources.TellAFriend;
  		  mnTellAFriend.Click += delegate(object menuSender, EventArgs e) {
  		    Program.ShowTellAFriend(this);
  		    moduleListController.getModulesContainer().Focus();
  		  };
  		  return mnTellAFriend;
		}
		
		private bool isConsoleSelected()
		{
		  // A null selected tab is treated as the console.
		  return moduleListController.getSelectedTab() == null;
		}		
	
		
		/// <summary>
		/// After a Yes confirmation, asks the server to remove the selected tab; the reply reloads
		/// the whole list on the UI thread.
		/// </summary>
		private void mnRemoveTab_Click(object sender, EventArgs e)
		{
		  
		  	// confirm deletion
			DialogResult dr = MessageBox.Show(
				ObtaTix.Properties.Resources.ConfirmRemoveTabQuestion,
				ObtaTix.Properties.Resources.ConfirmRemoveTabCaption,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button1 );
			// Any answer other than Yes leaves the tab in place.
			if( dr != DialogResult.Yes ) {
				return;
      }
		  
		  WithXmlRequestDelegate cb = delegate(XmlTextReader reader)
		  {
		    Program.WithControl(this, delegate()
		    {
		      Cursor.Current = Cursors.Default;
		      getModulesLoadingDelegate()(reader);		
		    });  
		  };
		  XMLRequester request = Program.Server.GetRemoveTabRequest(moduleListController.getSelectedTab(), cb);
		  request.assignListener(new CursorRequestListener(this, ObtaTix.Properties.Resources.TabRemoveFailedMessage));
		  request.InitiateProcess();		
		}

		/// <summary>
		/// Wraps a string response in an XmlTextReader and feeds it to the same parser as the
		/// server replies.
		/// </summary>
		private void LoadModules(string resp)
		{
		    System.IO.StringReader sr = new System.IO.StringReader(resp);
		    XmlTextReader reader = new XmlTextReader(sr);
			getModulesLoadingDelegate()(reader);
		}
		
		

		private void mnAddTab_Click(object sender, EventArgs e)
		{
			fmAddTab fAddTab = new fmAddTab();
			if( fAddTab.ShowDialog() == DialogResult.Cancel ) {
				fAddTab.Dispose();
				return;
			}
			// The name is read before the dialog is disposed and sent exactly as typed.
			string name = fAddTab.txName.Text;
			fAddTab.Dispose();
			WithXmlRequestDelegate cb = delegate(XmlTextReader reader)
		  {
		    Program.WithControl(this, delegate()
		    {
		      Cursor.Current = Cursors.Default;
		      getModulesLoadingDelegate()(reader);		
		    });  
		  };
		  XMLRequester addTabR = Program.Server.GetAddTabRequest(name, cb);
		  addTabR.assignListener(new CursorRequestListener(this, ObtaTix.Properties.Resources.TabAdditionFailedMessage));
		  addTabR.InitiateProcess();
			
		}
		
    private MenuItem buildRemove()
    {
      MenuItem mnRemove = new MenuItem();
      mnRemove.Text = ObtaTix.Properties.Resources.RemoveModule;
      mnRemove.Click += new EventHandler(remove_Click);
      return mnRemove;
    }		
    
		 		
		private MenuItem buildAdd()
		{
			MenuItem mnAddModule = new MenuItem();			
			mnAddModule.Text = ObtaTix.Properties.Resources.AddModule;
			mnAddModule.Click += new EventHandler(add_Click);
			return mnAddModule;
		}
		
		private void remove_Click(object sender, EventArgs e)
		{
	    // Without an active module nothing is sent.
	    Module activeModule = getActiveModule();
	    if(activeModule == null)
	      return;
			
	    Tab t = moduleListController.getSelectedTab();
	    WithXmlRequestDelegate cb = delegate(XmlTextReader reader)
	    {
	      Program.WithControl(this, delegate(){
	        Cursor.Current = Cursors.Default;
	        getModulesLoadingDelegate()(reader);
	      });
	    };
	    XMLRequester request = Program.Server.GetRemoveModuleRequest(t, activeModule, cb);
      request.assignListener(new CursorRequestListener(this, ObtaTix.Properties.Resources.ModuleRemoveFailed));
	    request.InitiateProcess();
		}
		
		private void add_Click(object sender, EventArgs e)
		{
		  	// The tab is captured before the add dialog opens.
		  	Tab t = moduleListController.getSelectedTab();
			Module mod = addModule();
			// A null module means the dialog closed with no choice, so no request is made.
			if( mod == null) 
			{	
				return;
			}
		  WithXmlRequestDelegate cb = delegate(XmlTextReader reader)
		  {
		    Program.WithControl(this, delegate()
		    {
		      Cursor.Current = Cursors.Default;
		      getModulesLoadingDelegate()(reader);		
		    });  
		  };
		  XMLRequester addModuleRequest = Program.Server.GetAddModuleRequest(t, mod, cb);
		  addModuleRequest.assignListener(new CursorRequestListener(this, ObtaTix.Properties.Resources.ModuleAdditionFailedMessage));
		  addModuleRequest.InitiateProcess();
		}
		
		/// <summary>
		/// Returns the dialog's SelectedModule, read before disposing it; add_Click treats null as
		/// no choice.
		/// </summary>
		private Module addModule()
		{
			AddModuleForm addModuleForm = new AddModuleForm(moduleListController.getSelectedTab());
			addModuleForm.ShowDialog();
			Module mod = addModuleForm.SelectedModule;
			addModuleForm.Dispose();
			return mod;
		}
		
		/**
		 * Used to create delegate at runtime
		 */
		public WithXmlRequestDelegate getModulesLoadingDelegate()
		{
		  // Scans the reply once: each tab element starts a new group, and module elements join
		  // the most recent tab. For example, tab A, module x, module y, tab B, module z gives
		  // tabs [A, B] with modules [[x, y], [z]]. Modules that come before any tab end up in the
		  // first tab's list. With no tab element, both lists are empty.
		  return delegate(XmlTextReader reader)
      {
        IList<Tab> tabs = new List<Tab>();
        IList<IList<Module>> modules = new List<IList<Module>>();
        Tab tab = null;
        
        List<Module> tabModules = new List<Module>();
        while( reader.Read() )
			{
				if( reader.NodeType == XmlNodeType.Element ) 
				{
					if( reader.Name.Equals(Program.TAB) )
					{
						if(tab != null)
						{
						  tabs.Add(tab);
						  modules.Add(tabModules);
						  tabModules = new List<Module>();
						}
						string name = reader.GetAttribute(Program.NAME);
						string displayName = reader.GetAttribute(Program.DISPLAY_NAME);
						  tab = new Tab(name, displayName);
						continue;
					}
					if( reader.Name.Equals(Program.MODULE) )
					{
						Module m = Program.parseModule(reader);
						tabModules.Add(m);
						continue;
					}
					
				}
			}
			// The last tab is only saved here, since no later tab element flushes it.
			if(tab != null)
			{
			  tabs.Add(tab);
			  modules.Add(tabModules);
			}
			
			  // Runs on the list's thread: it restores the default menus, clears the controls
			  // (which also ends any progress thread), re-adds the list and hands it the parsed
			  // tabs.
			  Program.WithControl(moduleListController.getModulesContainer(), 
			      delegate()
			      {
			        setupDefaultMenus();
			        Controls.Clear();
			        if(!Controls.Contains(moduleListController.getModulesContainer()))
			        {
			          Controls.Add(moduleListController.getModulesContainer());
			        }
			        moduleListController.SetTabs(tabs, modules);			      
			      }
			  );
      };   
		}
		
		private void moduleClick(object sender, EventArgs e)
		{
			// Each module button carries its Module in Tag.
			Button b = (Button)sender;
			Module m = (Module)b.Tag;
			loadModule(m);
		}		
		
		public void loadModule(Module m)
		{
	      // Clicks are ignored while a request shows the wait cursor.
	      if( Cursor.Current.Equals(Cursors.WaitCursor) ) 
	      { // no click events when the browser is loading
		   	return;
		  }
		  fmModuleDetail moduleDetailForm = new fmModuleDetail(m);
		  moduleDetailForm.Closing += new System.ComponentModel.CancelEventHandler(
		    delegate(object sender, System.ComponentModel.CancelEventArgs evt)
		    {
		      // The browser is shown again when the detail form closes; it is hidden only after
		      // the detail form is shown.
		      Visible = true;
		    }); 
		  moduleDetailForm.Show();
		  Visible = false;
		}
		
		
		public Module getActiveModule()
		{
		  return moduleListController.getActiveModule();
		}
		
		////////////////////////////////////////////////////////////
		//  W I N D O W S   F O R M   S T U F F 
		////////////////////////////////////////////////////////////
		
		/// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}
		
		
		#region Windows Form Designer generated code
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		private void InitializeComponent()
		{
		  this.mainMenu1 = new System.Windows.Forms.MainMenu();
		  this.SuspendLayout();
		  // 
		  // ModuleBrowserForm
		  // 
		  this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
		  this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
		  this.ClientSize = new System.Drawing.Size(240, 268);
		  this.Menu = this.mainMenu1;
		  this.Text = ObtaTix.Properties.Resources.AppName;
		  this.ResumeLayout(false);
		}
		#endregion

    /// <summary>
    /// Cached so that rebuilding the menu reuses this item without adding its click handler again;
    /// the same holds for mnOptions.
    /// </summary>
    private MenuItem mnNextTab;
    private MenuItem mnOptions;
    /// <summary>
    /// Created on the first load and reused by later loads.
    /// </summary>
    private ProgressBar pb;
	}
}
