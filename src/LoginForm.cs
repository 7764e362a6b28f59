/*
 * Builds a sign-in screen that switches between a login layout and a new-account layout, and sends
 * a login, account-creation or guest request to the server. setMode rebuilds the rows of the
 * scrolling panel and turns a loading overlay on or off, while doLayout sizes the title, the rule
 * and the panel to fit the form and the soft input panel. mnOK_Click validates the fields, starts
 * an XMLRequester and puts the form into loading mode, in which the same menu item cancels the
 * request. On success each callback opens a ModuleBrowserForm and hides this form; LoginListener
 * restores the normal layout after an error or a cancellation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using ObtaTixLib;
using System.Xml;
using System.Threading;
using ObtaTix.Properties;

namespace ObtaTix
{
    [global::System.ComponentModel.DesignerCategory("Default")]
    public class LoginForm : Form
    {
        private const int LABEL_LEFT = 2;

        private Microsoft.WindowsCE.Forms.InputPanel ipInput;
        private MainMenu mnMain;
        private MenuItem mnOK;
        private Panel panel1;
        private TextBox txUser;
        private TextBox txPassword;
        private Label lbPassword;
        private Label lbUserId;
        /// <summary>
        /// Every label row is 105 by 21 pixels and every text box 100 by 21; AddToPanel places each
        /// box at x=110, just right of its label, and full-width rows span both widths, 205 pixels.
        /// </summary>
        private Size LABEL_BOX_SIZE = new Size(105, 21);
        private Size TEXT_BOX_SIZE = new Size(100, 21);
        private Label lbTitle = new Label();
        private Label lbLine = new Label();
        private MenuItem mnAbout;
        private MenuItem mnBack;

        /// <summary>
        /// Mode values stored in currentMode; setMode builds the login rows for LOGIN and the
        /// account-creation rows for any other value.
        /// </summary>
        public static int LOGIN = 1;
        public static int NEW_ACCOUNT = 2;

        private LinkLabel bnNewAccount;
        private LinkLabel bnTestDrive;
        private TextBox txEmail;
        private Label lbEmail;
        private Label lbPassword2;
        public TextBox txPassword2;
        private Label lbMessage;

        private Label lbUserMessage;
        private Label lbPasswordMessage;
        private Label lbPassword2Message;
        private Label lbEmailMessage;
        private Label lbLoadingMessage;

        /// <summary>
        /// Read by LoginListener, so an error or a cancel restores whichever mode is current rather
        /// than always returning to login.
        /// </summary>
        public int currentMode;

        /// <summary>
        /// While true, mnOK_Click cancels currentRequest instead of validating and sending a new
        /// request.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// The most recently started request; it is never cleared, so a cancel while loading always
        /// goes to the last request begun.
        /// </summary>
        private XMLRequester currentRequest;

        public LoginForm()
        {
            mnMain = new MainMenu();
            mnOK = new MenuItem();

            panel1 = new Panel();

            lbMessage = new Label();

            lbPassword2 = new Label();
            txPassword2 = new TextBox();
            lbEmail = new Label();
            txEmail = new TextBox();
            bnTestDrive = new LinkLabel();
            bnNewAccount = new LinkLabel();
            lbPassword = new Label();
            lbUserId = new Label();
            txPassword = new TextBox();
            txUser = new TextBox();

            // Up and Down move focus to the previous or next tab stop, wrapping at the ends;
            // marking the key handled keeps the text box from also acting on it. The same handler
            // is attached to all four text boxes.
            txUser.KeyDown += new KeyEventHandler(
                    delegate(object sender, KeyEventArgs e)
                    {
                        if (e.KeyData == Keys.Down ||
                            e.KeyData == Keys.Up)
                        {
                            e.Handled = true;
                            SelectNextControl((Control)sender, e.KeyData == Keys.Down, true, true, true);
                        }
                    }
                );
            txPassword.KeyDown += 
                new KeyEventHandler(
                    delegate(object sender, KeyEventArgs e)
                    {
                        if (e.KeyData == Keys.Down || e.KeyData == Keys.Up)
                        {
                            e.Handled = true;
                            SelectNextControl((Control)sender, e.KeyData == Keys.Down, true, true, true);
                        }
                    }
                );
            txPassword2.KeyDown += 
                new KeyEventHandler(
                    delegate (object sender, KeyEventArgs e)
                    {
                        if (e.KeyData == Keys.Down || e.KeyData == Keys.Up)
                        {
                            e.Handled = true;
                            SelectNextControl((Control)sender, e.KeyData == Keys.Down, true, true, true);
                        }
                    }
                );
            txEmail.KeyDown += 
                new KeyEventHandler(
                    delegate (object sender, KeyEventArgs e)
                    {
                        if (e.KeyData == Keys.Down || e.KeyData == Keys.Up)
                        {
                            e.Handled = true;
                            SelectNextControl((Control)sender, e.KeyData == Keys.Down, true, true, true);
                        }
                    }
                );

            // Layout is suspended while the menu and panel are set up and resumed without an
            // immediate layout pass; the doLayout call at the end of the constructor does the
            // actual sizing.
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // mnMain
            mnMain.MenuItems.Add(this.mnOK);
            this.mnOK.Click += new System.EventHandler(this.mnOK_Click);
            // panel1
            this.panel1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.panel1.AutoScroll = true;
            this.txPassword.PasswordChar = '*';
            this.txPassword2.PasswordChar = '*';

            this.bnTestDrive.Click += new EventHandler(bnTestDrive_Click);
            this.bnNewAccount.Click += new EventHandler(bnNewAccount_Click);
          
            // Scales the form by screen DPI against a 96 DPI design base.
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.Controls.Add(this.panel1);
            this.Menu = mnMain;
            this.Text = Resources.AppName;
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

            lbUserId.Text = Resources.UserID;
            lbPassword.Text = Resources.Password;
            mnOK.Text = Resources.OK;
            mnAbout = new MenuItem();
            mnAbout.Text = Resources.About;
            mnBack = new MenuItem();
            mnBack.Text = Resources.Back;

            bnNewAccount.Text = Resources.NewAccountButton;
            bnTestDrive.Text = Resources.TestDriveButton;

            lbPassword2.Text = Resources.ConfirmPassword;
            lbEmail.Text = Resources.AccountEmail;


            ipInput = new Microsoft.WindowsCE.Forms.InputPanel();
            // The soft input panel is used only when the client area is taller than 200 pixels;
            // doLayout then keeps the fields within the visible desktop above it.
            ipInput.Enabled = (ClientRectangle.Height > 200);
            // Resizes the panel whenever the input panel is turned on or off.
            ipInput.EnabledChanged += delegate(object sender, EventArgs e)
                {
                    doLayout();
                };
            
            lbTitle.Text = Resources.SignInTitle;
            // Uses the same face as the default label font, two points larger and bold.
            lbTitle.Font = new Font(lbTitle.Font.Name, lbTitle.Font.Size + 2, lbTitle.Font.Style | FontStyle.Bold);
            lbTitle.Height = 22;
            this.Controls.Add(lbTitle);

            lbLine.Height = 2;
            lbLine.BackColor = Color.Black;
            this.Controls.Add(lbLine);

            // Fills the panel with the login rows and attaches the About menu item before the
            // first layout.
            setMode(LOGIN, false);

            this.Resize += new EventHandler(LoginForm_Resize);

            mnAbout.Click += delegate(object sender, EventArgs e)
            {
                Program.ShowAbout(this);
            };

            mnBack.Click += delegate(object sender, EventArgs e)
            {
                setMode(LOGIN, false);
            };

            doLayout();
        }
        /// <summary>
        /// Checks the fields in order and stops at the first failure with a message box. The user
        /// ID must be non-blank in both modes. In account-creation mode the passwords must also
        /// match, and the email, if it is not blank after trimming, must pass
        /// Program.IsEmailSyntax. The password itself may be empty.
        /// </summary>
        private bool isValidated()
        {
            if (txUser.Text.Trim().Length == 0)
            {
                MessageBox.Show(Resources.UserIdRequired);
                return false;
            }
            if (currentMode != LOGIN)
            {
            
                // Compared exactly, without trimming, so "abc" and "abc " differ while two empty
                // fields match.
                if (!txPassword.Text.Equals(txPassword2.Text ))
                {
                    MessageBox.Show(Resources.PasswordsDoNotMatch);
                    return false;
                }
                if (txEmail.Text.Trim().Length > 0 && !Program.IsEmailSyntax(txEmail.Text.Trim()))
                {
                    MessageBox.Show(Resources.ValidOrNoEmailAddress);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Places a label and a text box side by side on a new row 2 pixels below the bottom of the
        /// last control in the panel. For example, the first row gets top 2 and bottom 23, so the
        /// next row starts at 25.
        /// </summary>
        private void AddToPanel(Panel p, Label lb, TextBox txt)
        {
            int vCur = 0;
            if (p.Controls.Count > 0)
            {
                
                // The last control is the previous row's text box or full-width control, and its
                // bottom marks the end of that row.
                vCur = p.Controls[p.Controls.Count - 1].Bottom;
            }
            lb.Top = vCur + 2;
            txt.Top = vCur + 2;

            lb.Size = LABEL_BOX_SIZE;
            txt.Size = TEXT_BOX_SIZE;

            lb.Left = LABEL_LEFT;
            txt.Left = 110;
            
            p.Controls.Add(lb);
            p.Controls.Add(txt);
        }
        /// <summary>
        /// Adds a control as a full-width row 205 pixels wide and 21 high, stacked the same way as
        /// the label rows.
        /// </summary>
        private void AddToPanel(Panel p, Control c)
        {
            int vCur = 0;
            if (p.Controls.Count > 0)
            {
                vCur = p.Controls[p.Controls.Count-1].Bottom;
            }
            c.Top = vCur + 2;
            c.Left = LABEL_LEFT;
            c.Height = LABEL_BOX_SIZE.Height;
            c.Width = LABEL_BOX_SIZE.Width + TEXT_BOX_SIZE.Width;
            panel1.Controls.Add(c);
        }
        

        /// <summary>
        /// Returns the form from its loading state to the normal layout when a request fails or is
        /// cancelled; success is handled by each request's own callback.
        /// </summary>
        private class LoginListener : AsynchListenerAdapter
        {
            LoginForm parent;
            public LoginListener(LoginForm f)
            {
                parent = f;
            }
            public override void Exception(AsynchProcess p)
            {
                // A cancelled process that reaches the exception handler is ignored here, which
                // leaves resetting the form to the Cancelled handler.
                if (p.IsCancelledProcess())
                {
                    return;
                }
                Program.WithControl(parent, delegate()
                {
                    Program.DisplayErrorMessage(p.getException());
                    // Re-enables the fields and changes the menu text back from Cancel, keeping
                    // the mode the user was in.
                    parent.setMode(parent.currentMode, false);
                }
                );
            }
            /** Receives cancellations after the fact. If the process is
	           	* cancelled during the isFinished() call, the process cancellation will
	           	* be received during the exception handler. If the process ends before
	           	* the user has the chance to cancel, the success handler will be called
	           	* instead!
	           	*/
            public override void Cancelled(AsynchProcess p, bool isSynchronous)
            {
                Program.WithControl(parent, delegate()
                {
                    parent.setMode(parent.currentMode, false);
                }
                );
            }
        }
        private void LoginForm_Resize(object sender, EventArgs e)
        {
            doLayout();
        }
        /// <summary>
        /// Stacks the title, the 2-pixel black rule and the scrolling panel from the top of the
        /// form. The panel is 10 pixels narrower than the client area, so a 240-pixel-wide form
        /// gives a 230-pixel panel. Its height runs to 2 pixels above either the bottom of the
        /// input panel's visible desktop or the bottom of the client area.
        /// </summary>
        private void doLayout()
        {
            lbTitle.Width = ClientRectangle.Width;
            lbLine.Width = ClientRectangle.Width;
            lbLine.Top = lbTitle.Bottom;
            this.panel1.Location = new System.Drawing.Point(1,lbLine.Bottom + 2);
            this.panel1.Width = ClientRectangle.Width - 10;
            if (ipInput.Enabled)
            {
                panel1.Height = ipInput.VisibleDesktop.Height - panel1.Top - 2;
            }
            else
            {
                panel1.Height = ClientRectangle.Height - panel1.Top - 2;
            }
        }

        /** Sets the display mode to be either login or new account, and displays either
       * the loading UI or the normal mode UI.
       */
        public void setMode(int mode, bool isLoading)
        { 
            // Because the panel is rebuilt from empty, the order of the AddToPanel calls below
            // sets the vertical order of the rows.
            this.currentMode = mode;
            this.isLoading = isLoading;
            this.panel1.Controls.Clear();
            if (mode == LOGIN)
            {
                mnOK.Text = Resources.Login;
                AddToPanel(panel1, lbUserId, txUser);
                txUser.TabIndex = 2;
                AddToPanel(panel1, lbPassword, txPassword);
                txPassword.TabIndex = 3;
                AddToPanel(panel1, bnTestDrive);
                bnTestDrive.TabIndex = 6;
                AddToPanel(panel1, bnNewAccount);
                bnNewAccount.TabIndex = 7;

                AddToPanel(panel1, lbMessage);

           }
            else
            {
                // The help labels are created once, on the first switch to account creation, and
                // reused after that.
                if (lbUserMessage == null)
                {
                    lbUserMessage = new Label();
                    lbPasswordMessage = new Label();
                    lbPassword2Message = new Label();
                    lbEmailMessage = new Label();
                    lbUserMessage.Text = Resources.UserIDMessage;
                    lbPasswordMessage.Text = Resources.PasswordMessage;
                    lbPassword2Message.Text = Resources.Password2Message;
                    lbEmailMessage.Text = Resources.EmailMessage;
                }
                mnOK.Text = Resources.Create;
                AddToPanel(panel1, lbUserId, txUser);
                AddToPanel(panel1, lbUserMessage);
                // The user ID and email help texts get two rows of height, 42 pixels instead of
                // 21.
                doubleHeight(lbUserMessage);
                txUser.TabIndex = 2;
                AddToPanel(panel1, lbPassword, txPassword);
                AddToPanel(panel1, lbPasswordMessage);
                txPassword.TabIndex = 3;
                AddToPanel(panel1, lbPassword2, txPassword2);
                AddToPanel(panel1, lbPassword2Message);
                txPassword2.TabIndex = 4;
                AddToPanel(panel1, lbEmail, txEmail);
                AddToPanel(panel1, lbEmailMessage);
                doubleHeight(lbEmailMessage);
                txEmail.TabIndex = 5;
            }
            // In the loading state the form hides About and Back, covers everything below the rule
            // with a message label, relabels OK as Cancel and disables every input, so the values
            // sent cannot change during the request.
            if (isLoading)
            {
                removeFromParent(mnAbout);
                removeFromParent(mnBack);

                if (lbLoadingMessage == null)
                {
                    lbLoadingMessage = new Label();
                }
                lbLoadingMessage.Parent = this;
                lbLoadingMessage.Text = Resources.RequestingMessage;
                lbLoadingMessage.Top = lbLine.Bottom + 1;
                lbLoadingMessage.Left = 0;
                // Reaches from just under the rule to the bottom of the client area.
                lbLoadingMessage.Height = ClientRectangle.Height - lbLoadingMessage.Top;
                lbLoadingMessage.Width = ClientRectangle.Width - 2;
                lbLoadingMessage.Visible = true;
                lbLoadingMessage.BringToFront();
                mnOK.Text = Resources.Cancel;

                txUser.Enabled = false;
                txPassword.Enabled = false;
                txPassword2.Enabled = false;
                txEmail.Enabled = false;
                bnTestDrive.Enabled = false;
                bnNewAccount.Enabled = false;
            }
            else if (isLoading == false)
            {
                // Attaches About in login mode or Back in account-creation mode, each only when it
                // is not already in the menu, so repeated calls add no duplicates.
                if (mode == LOGIN && mnAbout.Parent == null)
                {
                    removeFromParent(mnBack);
                    mnMain.MenuItems.Add(mnAbout);
                }
                else if (mode == NEW_ACCOUNT && mnBack.Parent == null)
                {
                    removeFromParent(mnAbout);
                    mnMain.MenuItems.Add(mnBack);
                }

                txUser.Enabled = true;
                txPassword.Enabled = true;
                txPassword2.Enabled = true;
                txEmail.Enabled = true;
                bnTestDrive.Enabled = true;
                bnNewAccount.Enabled = true;

                if (lbLoadingMessage != null)
                {
                    // Detaching the overlay removes it from the form, while the label object is
                    // kept for the next loading state.
                    lbLoadingMessage.Parent = null;
                }
            }
            // Focus starts on the user ID field in every mode and state.
            txUser.Focus();
        }
        /// <summary>
        /// Detaches a menu item from whichever menu holds it; an item with no parent is left alone.
        /// </summary>
        private static void removeFromParent(MenuItem mn)
        {
            if (mn.Parent != null)
            {
                mn.Parent.MenuItems.Remove(mn);
            }
        }
        private void doubleHeight(Control c)
        {
            c.Height = c.Height * 2;
        }
        /// <summary>
        /// The OK item doubles as Cancel. While loading it only asks the current request to cancel,
        /// and the Cancelled handler of LoginListener then restores the form.
        /// </summary>
        private void mnOK_Click(object sender, EventArgs e)
        {
                    
            if (isLoading)
            {
                if (currentRequest != null)
                {
                    currentRequest.InitiateCancel();
                }
                return;
            }
            if (!isValidated())
            {
                return;
            }
            if (currentMode == LOGIN)
            {
                User user = new User();
                user.UserId = txUser.Text;
                user.Password = txPassword.Text;
                // The credentials are set on Program.Server before getUserModulesRequest is
                // called.
                Program.Server.User = user;

                // On success the response reader is handed to a new ModuleBrowserForm to load the
                // modules. This form is then hidden and reset to its normal state, and a
                // background thread later clears old cache files.
                WithXmlRequestDelegate callback = delegate(XmlTextReader reader)
                  {
                      Program.WithControl(this, delegate()
                      {
                          ModuleBrowserForm mb = new ModuleBrowserForm();
                          mb.getModulesLoadingDelegate()(reader);
                          mb.Show();
                          this.Hide();
                          setMode(currentMode, false);
                      }
                      );
                      Thread cleanCache =
                         new Thread(
                              new ThreadStart(
                                delegate()
                                  {
                                     // Wait half a minute before doing this, so that we don't kill the cache
                                     // out from under the downloads.
                                     Thread.Sleep(30000);
                                     Program.ClearOldCacheFiles();
                                  }
                                                )
                                );
                      cleanCache.Start();
                  };
                XMLRequester r = Program.Server.getUserModulesRequest(callback);
                r.assignListener(new LoginListener(this));
                currentRequest = r;
                r.DoInitiateProcess();
                // The loading UI is applied after the request has started, switching the OK item
                // to Cancel.
                setMode(currentMode, true);
            }
            else
            {
                // For account creation, on success the new credentials, read from the
                // still-disabled text boxes, become the server's user, and the browser form loads
                // that user's modules itself.
                WithXmlRequestDelegate callback = (XmlTextReader reader) =>
                {
                    Program.WithControl(this, 
                        delegate ()
                        {
                            User user = new User();
                            user.UserId = txUser.Text;
                            user.Password = txPassword.Text;
                            user.IsGuest = false;
                            Program.Server.User = user;
                            ModuleBrowserForm mb = new ModuleBrowserForm();
                            mb.loadUserModulesAsynch();
                            mb.Show();
                            this.Hide();
                            // Returns the hidden form to login mode, so it reopens on the login
                            // layout.
                            setMode(LOGIN, false);
                        }
                        );
                };

                XMLRequester req =
                  Program.Server.getCreateUserRequest(callback, Program.Server.User, txUser.Text, txPassword.Text);
                req.assignListener(new LoginListener(this));
                currentRequest = req;
                req.DoInitiateProcess();
                setMode(currentMode, true);
            }
        }
        /// <summary>
        /// Requests a guest account without validating any field; the response is parsed into the
        /// user, and the flow then matches the other requests.
        /// </summary>
        private void bnTestDrive_Click(object sender, EventArgs e)
        {
            WithXmlRequestDelegate callback = delegate(XmlTextReader reader)
            {
                Program.WithControl(this,
                    delegate()
                    {
                        User guest = Program.parseGuestUser(reader);
                        Program.Server.User = guest;

                        ModuleBrowserForm mb = new ModuleBrowserForm();
                        mb.loadUserModulesAsynch();
                        mb.Show();
                        this.Hide();
                        setMode(LOGIN, false);
                    }
                    );
            };
            XMLRequester r = Program.Server.getGuestUserRequester(callback);
            r.assignListener(new LoginListener(this));
            currentRequest = r;
            r.DoInitiateProcess();
            setMode(currentMode, true);
        }

        /// <summary>
        /// Only switches the layout; no request is sent until OK, now labelled Create, is chosen.
        /// </summary>
        private void bnNewAccount_Click(object sender, EventArgs e)
        {
            setMode(NEW_ACCOUNT, false);
        }
    }
}
