using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ObtaTixLib;
using System.Collections;
using System.Xml;
using System.Net;
using System.IO;
using ObtaTix.Properties;

namespace ObtaTix
{public static class Program
   {private static string CACHE_APP_NAME = "CaldenorSearch";
      
    ///<summary>
    ///An object to retrieve a server response
    ///</summary>
    public static ServerRequest Server = new ServerRequest(ObtaTix.Properties.Resources.Host, Program.getHttpTimeout());
      
      
    public static string TAB = "tab", NAME = "name", DISPLAY_NAME = "displayname", MODULE = "module", DESCRIPTION = "description", TAG = "tag";
    ///<summary>
    ///String with the image format supported by the device
    ///</summary>
    private static string supportedImageFormat = null;
      
      
    ///<summary>
    ///Variable to tell whether there is server side scaling
    ///</summary>
    public static bool isServerScaling = true;

    private static User currentUser;

    ///<summary>
    ///The first form of the application
    ///</summary>
    public static LoginForm MainForm;

    [MTAThread]
    private static void Main()
       {
      MainForm = new LoginForm();
      Application.Run(MainForm);
       }//Main
      
    //call a delegate while the cursor is different
    //usually Cursors.WaitCursor
    public delegate void WithCursorDelegate();
      
    ///<summary>
    ///returns the http timeout in milliseconds
    ///</summary>
    public static int getHttpTimeout()
       {return 1000 * int.Parse(Resources.HTTPTimeout);}

    ///<summary>
    ///returns the size for the icon
    ///</summary>
    public static int GetIconSize()
       {return int.Parse(Resources.IconSize);}

    //execute a method while the cursor is another
    public static void WithCursor(WithCursorDelegate d, Cursor f)
       {
      // The previous cursor is restored in finally, even when d throws.
      Cursor current = Cursor.Current;
      try
         {
        Cursor.Current = f;
        d();
         }
      finally
         {Cursor.Current = current;}
       }//WithCursor

    //translate a text display type to an integer as defined in SBMob.Module
    private static Module.DISPLAY_TYPE getDisplayType(string p)
       {
      // Matches are exact and case-sensitive. Any other value throws, and a null p throws
      // NullReferenceException.
      if(p.Equals("page"))
         {return Module.DISPLAY_TYPE.PAGE;}
      else if(p.Equals("searchlist"))
         {return Module.DISPLAY_TYPE.LIST_WITH_SUBMIT;}
      else if(p.Equals("list"))
         {return Module.DISPLAY_TYPE.DIRECTORY;}
      throw new Exception("Invalid display type: "+p);
       }//getDisplayType
    ///<summary>
    ///Retrieves a buch of attributes as Module fields
    ///</summary>
    public static Module parseModule(XmlTextReader reader)
       {
      Module retorno = new Module();
      while(reader.MoveToNextAttribute())
         {
        if(reader.Name.Equals("name"))//module name
           {retorno.Name = reader.Value;}
        if(reader.Name.Equals("displaytype"))//display type
           {retorno.DisplayType = getDisplayType(reader.Value);}
        if(reader.Name.Equals("server"))//server
           {retorno.Server = reader.Value;}
        if(reader.Name.Equals("port"))//port
           {retorno.Port = int.Parse(reader.Value);}
        if(reader.Name.Equals("description"))
           {retorno.Description = reader.Value;}
        if(reader.Name.Equals("about"))
           {retorno.About = reader.Value;}
         }//while
      // After the attributes, the element's text becomes DisplayName. Unknown attributes are
      // ignored. A bad displaytype or non-numeric port throws and aborts the parse.
      retorno.DisplayName = reader.ReadString();
      return retorno;
       }//parseModule
      
    ///<summary>
    ///Logs on the console - that is, on the file with name given by LocalStorage.getConsoleFile();
    ///</summary>
    public static StreamWriter Console;

    ///<summary>
    ///Logs an exception on the console- that is, on the file with name given by LocalStorage.getConsoleFile();
    ///</summary>
    public static void LogToConsole(string txt, Exception ex)
       {
      string msg = ex.Message;
      if(ex is WebException)
         {
        WebException ex2 = (WebException) ex;
        // Response is null when no HTTP reply arrived, and then "?" is logged. Otherwise the
        // status is appended, as in "Loading: error(NotFound)".
        HttpWebResponse response = (HttpWebResponse) ex2.Response;
        msg += "("+((response == null)?"?":""+response.StatusCode)+")";
         }//if
      LogToConsole(txt+": "+msg);
       }//method
      
    ///<summary>
    ///Logs on the console - that is, on the file with name given by LocalStorage.getConsoleFile();
    ///</summary>
    public static void LogToConsole(string message)
       {
      // The log is opened lazily and overwritten at the start of each run. If it cannot be opened,
      // the message is dropped and opening is retried on the next call.
      if(Console == null)
         {
        string folder = LocalStorage.GetApplicationFolderPath();
        try
           {Console = new StreamWriter(folder +"\\log.txt", false);}
        catch(IOException)
           {return;}//can't do much...
         }//if
      Console.WriteLine(message);
      // Flushing every line keeps the log complete even if the process dies.
      Console.Flush();
       }//LogToConsole

    ///<summary>
    ///To execute actions that interact with the controls.
    ///</summary>
    public delegate void WithControlMethod();
    ///<summary>
    ///To execute actions that interact with the controls.
    ///</summary>
    public static void WithControl(Control c, WithControlMethod m)
       {
      // Invoke runs m on the control's thread and waits for it. ObjectDisposedException and
      // NullReferenceException are logged and swallowed, so callers cannot tell whether m ran;
      // other exceptions propagate.
      try
         {
        if(c.InvokeRequired)
           {c.Invoke(m);}
        // A control whose handle is not made yet, or is being made, cannot tell its thread:
        // every control belongs to the thread of the first form.
        else if(MainForm != null && MainForm.InvokeRequired)
           {MainForm.Invoke(m);}
        else
           {m();}
         }
      catch(System.ObjectDisposedException odex)
         {Program.LogToConsole(odex.Message+" "+ odex.StackTrace.ToString());}
      catch(System.NullReferenceException nrex)
         {Program.LogToConsole(nrex.Message+" "+ nrex.StackTrace.ToString());}
       }//WithControl
      
    ///<summary>
    ///Retrieves the application host from Resources
    ///</summary>
    internal static string GetDefaultHost()
       {return Resources.Host;}
      
    ///<summary>
    ///Retrieves a bitmap stored in the cache
    ///</summary>
    internal static Image getImageFromCache(string moduleName, string path)
       {
      // The cache file is chosen by module name, so each module has a single cached icon.
      LocalStorage storage = new LocalStorage(moduleName, CACHE_APP_NAME);
      if(storage.Exists())
         {
        try
           {return new Bitmap(storage.FileName);}
        catch(ArgumentException)
           {}
         }//if
      return null;
       }//getImageFromCache
    ///<summary>
    ///Checks whether an image format is supported
    ///</summary>
    public static bool IsImageFormatSupported(System.Drawing.Imaging.ImageFormat f)
       {
      // A 2x2 bitmap is saved to a temporary file as a probe. NotSupportedException means the
      // format is unsupported; any other exception propagates. The temporary file is deleted
      // either way.
      string file = System.IO.Path.GetTempFileName();
      try
         {
        using(Bitmap bmp = new Bitmap(2, 2))
           {bmp.Save(file, f);}
        return true;
         }
      catch(System.NotSupportedException)
         {return false;}
      finally
         {File.Delete(file);}
       }//method
      
    ///<summary>
    ///images are temporary - deletes all files older than 7 days
    ///</summary>
    public static void ClearOldCacheFiles()
       {
      string folder = LocalStorage.GetApplicationFolderPath(CACHE_APP_NAME);
      string[] list = Directory.GetFiles(folder);
      for(int i = 0; i < list.Length; i++)
         {
        System.DateTime last = File.GetLastWriteTime(list[i]);
        //if it is older than 7 days, delete it
        if(last.CompareTo(System.DateTime.Now.Subtract(new System.TimeSpan(7, 0, 0, 0))) < 0)
           {File.Delete(list[i]);}
         }//for
       }//ClearOldCacheFiles

    ///<summary>
    ///Stores an image in the cache
    ///</summary>
    internal static void storeImageToCache(string moduleName, string path, Image image)
       {
      LocalStorage storage = new LocalStorage(moduleName, CACHE_APP_NAME);
      // The saved format matches the one used to build the icon URL, so cache and server agree.
      image.Save(storage.FileName,(ObtaTix.Program.GetSupportedImageFormat().Equals("png"))?System.Drawing.Imaging.ImageFormat.Png:

         System.Drawing.Imaging.ImageFormat.Gif);

       }//storeImageToCache

    ///<summary>
    ///Checks whether the device supports PNG or GIF images
    ///</summary>
    internal static string GetSupportedImageFormat()
       {
      // The format is probed once and kept for the process. The result is always "png" or "gif",
      // and storeImageToCache compares against exactly "png".
      if(supportedImageFormat != null)
         {return supportedImageFormat;}
      string format = "gif";
      if(IsImageFormatSupported(System.Drawing.Imaging.ImageFormat.Png))
         {format = "png";}
      supportedImageFormat = format;
      return supportedImageFormat;
       }//GetSupportedImageFormat
      
    ///<summary>
    ///builds a bitmap by prventing errors to occur
    ///</summary>
    internal static Bitmap BuildBitmap(int w, int h)
       {
      // Bitmap rejects zero or negative sizes, so each side is raised to at least 1; (0, -3)
      // becomes 1x1.
      if(w < 1)
         {w = 1;}
      if(h < 1)
         {h = 1;}
      return new Bitmap(w, h);
       }//BuildBitmap
      
    ///<summary>
    ///builds a bitmap by prventing errors to occur
    ///</summary>
    internal static Bitmap BuildBitmap(int w, int h, System.Drawing.Imaging.PixelFormat pf)
       {
      if(w < 1)
         {w = 1;}
      if(h < 1)
         {h = 1;}
      return new Bitmap(w, h, pf);
       }//BuildBitmap

    internal static bool isDisposed(Control pb)
       {
      bool disposed = true;
      // If the delegate never runs, disposed stays true. That happens when WithControl catches
      // ObjectDisposedException, or a NullReferenceException for a null control.
      WithControl(pb, delegate(){disposed = false;});
      return disposed;
       }//isDisposed

    //is this a valid email address?
    public static bool IsEmailSyntax(string addr)
       {return (addr.Length >= 6 && addr.IndexOf("@") > 0 && addr.LastIndexOf(".") > addr.IndexOf("@") && addr.LastIndexOf(".") < addr.Length -1);}//method

    public static Image GetImageFromCache(Module m)
       {
      string path = m.GetIconUrl(GetSupportedImageFormat());
      return getImageFromCache(m.Name, path);
       }//method

    ///<summary>
    ///Returns the icon image for a given module from the server, or the default icon if it can't be loaded.
    ///Stores the image on cache, if necessary.
    ///</summary>
    internal static Image GetModuleImage(Module m)
       {
      string url = m.GetIconUrl(GetSupportedImageFormat());
      
      Image someImage = null;
      // Only an image assigned by the callback before this call returns is used. Any exception is
      // logged and leaves someImage null.
      try
         {Server.makeImageRequest(url, delegate(Bitmap b){someImage = b;});}
      catch(Exception e)
         {LogToConsole("Getting cache image", e);}
      
      // The default icon is never cached, so a failed module is fetched from the server again next
      // time.
      if(someImage == null)
         {someImage = Resources.DefaultModuleIcon;}
      else
         {storeImageToCache(m.Name, url, someImage);}
      return someImage;
       }//GetModuleImage


    ///<summary>
    ///retrieves user and password from guest login
    ///</summary>
    public static User parseGuestUser(XmlTextReader reader)
       {
      // Non-element nodes such as whitespace or the declaration are skipped. Missing user or
      // password attributes give null fields.
      while(!reader.NodeType.Equals(XmlNodeType.Element))
         {reader.Read();}
      string userId = reader.GetAttribute("user");
      string password = reader.GetAttribute("password");
      return new User(){UserId = userId, Password = password, IsGuest = true};
       }//parseGuestUser

    private static IList moduleIconList = new ArrayList();
    ///<summary>
    ///Reads images in a thread so that the form can load faster
    ///</summary>
    private static Thread moduleIconLoader;
    internal static void LoadModuleImage(Module m, Control c)
       {
      // The list is shared with the loader thread, so each change to it holds its lock.
      lock(moduleIconList)
         {moduleIconList.Add(m);}//store in list
      if(moduleIconLoader == null)//start, if needed
         {
        // The loader drains moduleIconList from the front, so modules queued while it runs are
        // handled by the same loop. Only one loader runs at a time, because a new thread starts
        // only while moduleIconLoader is null.
        moduleIconLoader = new Thread(
           delegate()
              {
             while(moduleIconList.Count > 0)
                {
               Module current;
               lock(moduleIconList)
                  {
                 current = (Module) moduleIconList[0];
                 moduleIconList.RemoveAt(0);
                  }
               Image img = GetImageFromCache(current);
               if(img == null)
                  {
                  current.Icon = GetModuleImage(current);
                  }
               else
                  {
                  current.Icon = img;
                  }
               // The control is repainted after each icon, so icons appear one at a time. If c has
               // been disposed, WithControl logs the error and the loop goes on with the next
               // module.
               WithControl(c, delegate(){c.Refresh();});
                }//while
              // Clearing the reference lets the next LoadModuleImage call start a fresh thread
              // once the queue has emptied.
              moduleIconLoader = null;
              });
        moduleIconLoader.Start();
         }
     }//LoadModuleImage
      
    ///<summary>
    ///displays a message box describing the given error
    ///</summary>
    internal static void DisplayErrorMessage(System.Exception e)
       {
      if(e is WebException)
         {
        WebException wex = (WebException) e;
        // Only ProtocolError carries an HTTP response here. Unauthorized and Conflict get their
        // own messages, and other codes show the status in the title.
        if(wex.Status == WebExceptionStatus.ProtocolError)
           {
          HttpWebResponse response = (HttpWebResponse) wex.Response;
          if(response.StatusCode == HttpStatusCode.Unauthorized)
             {MessageBox.Show(Resources.UnauthorizedMessage, Resources.UnauthorizedTitle);}
          else if(response.StatusCode == HttpStatusCode.Conflict)
             {MessageBox.Show(Resources.UserTakenMessage, Resources.UserTakenTitle);}
          else
             {
            MessageBox.Show(Resources.ModuleListLoadingFailedMessage + " - "+wex.Message+" "+e.GetType(), "Error - "+response.StatusCode);
             }//else
           }//if
        else if(wex.Status == WebExceptionStatus.ConnectFailure)
           {MessageBox.Show(Resources.ConnectFailureMessage, Resources.ConnectFailureTitle);}
        else if(wex.Status == WebExceptionStatus.ReceiveFailure)
           {MessageBox.Show(Resources.ReceiveFailureMessage, Resources.ReceiveFailureTitle);}
        else if(wex.Status == WebExceptionStatus.NameResolutionFailure)
           {MessageBox.Show(Resources.NameResolutionFailureMessage, Resources.NameResolutionFailureTitle);}
        else
           {MessageBox.Show(Resources.ModuleListLoadingFailedMessage+" - "+wex.Message+" "+e.GetType(), "Error - "+wex.Status);}
         }//if
      else
         {MessageBox.Show(Resources.ModuleListLoadingFailedMessage+" - "+e.Message+" "+e.GetType(), "Error");}

       }//method
      
    ///<summary>
    ///positions under some control - does not work for all applications
    ///</summary>
    internal static void PositionUnder(Form f, Control last, Control next)
       {
      // Places next directly below last with a 5-pixel margin on each side. The form width of 240
      // gives a control width of 230.
      next.Top = last.Bottom;
      next.Width = f.Width -10;
      next.Left = 5;
      f.Controls.Add(next);
       }//PositionUnder
      
    ///<summary>
    ///displays a window with the application info
    ///</summary>
    internal static void ShowAbout(Form moduleBrowserForm)
       {
      Form winAbout = new Form();
      winAbout.SuspendLayout();
      // Closing makes the calling form visible again, whether the window is closed by the user or
      // by code.
      winAbout.Closing += delegate(object s, System.ComponentModel.CancelEventArgs evt){moduleBrowserForm.Visible = true;};
      
      PictureBox pictureIcon = new PictureBox();
      pictureIcon.Top = 5;
      pictureIcon.Image = Resources.ApplicationImage;
      pictureIcon.Height = pictureIcon.Image.Height +5;
      pictureIcon.Width = pictureIcon.Image.Width +5;
      winAbout.Controls.Add(pictureIcon);

      Label appName = new Label();
      appName.Text = Resources.AppName;
      appName.Font = new System.Drawing.Font(appName.Font.Name, appName.Font.Size+6, System.Drawing.FontStyle.Bold);
      winAbout.Controls.Add(appName);
      
      appName.Left = pictureIcon.Width +5;
      appName.Top = 5;
      appName.Height = pictureIcon.Height;

      Label version = new Label();
      version.Text = Resources.AppVersion;
      PositionUnder(winAbout, appName, version);

      Label copyright = new Label();
      copyright.Text = Resources.Copyright;
      PositionUnder(winAbout, version, copyright);
      
      Label site = new Label();
      site.Text = Resources.Website;
      PositionUnder(winAbout, copyright, site);
      
      Label allRightsReserved = new Label();
      allRightsReserved.Text = Resources.AllRightsReserved;
      PositionUnder(winAbout, site, allRightsReserved);
           
      TextBox description = new TextBox();
      description.ScrollBars = ScrollBars.Vertical;
      description.ReadOnly = true;
      description.Multiline = true;
      description.Text = Resources.AppDescription;
      PositionUnder(winAbout, allRightsReserved, description);
      // The description fills the remaining client height less 3 pixels. This is computed once, so
      // it does not follow later resizes.
      description.Height = winAbout.ClientSize.Height - description.Top -3;
      
      winAbout.Text = Resources.AboutTitle;
      winAbout.ResumeLayout();
      winAbout.ShowDialog();
      winAbout.Dispose();
       }//ShowAbout

    ///<summary>
    ///displays a window to recommend the application to a friend by e-mail
    ///</summary>
    internal static void ShowTellAFriend(ModuleBrowserForm moduleBrowserForm)
       {
      Form winTellAFriend = new Form();
      winTellAFriend.Closing += delegate(object s, System.ComponentModel.CancelEventArgs evt){moduleBrowserForm.Visible = true;};
      PictureBox pictureIcon = new PictureBox();
      pictureIcon.Top = 5;
      pictureIcon.Image = Resources.ApplicationImage;
      pictureIcon.Height = pictureIcon.Image.Height +5;
      pictureIcon.Width = pictureIcon.Image.Width +5;
      winTellAFriend.Controls.Add(pictureIcon);

      Label appName = new Label();
      appName.Text = Resources.AppName;
      appName.Font = new System.Drawing.Font(appName.Font.Name, appName.Font.Size+6, System.Drawing.FontStyle.Bold);
      winTellAFriend.Controls.Add(appName);
      
      appName.Left = pictureIcon.Width +5;
      appName.Top = 5;
      appName.Height = pictureIcon.Height;

      
      Panel paEmail = new Panel();
      Label toCaption = new Label();
      toCaption.Text = Resources.TellAFriendTo;
      toCaption.Width = 25;
      TextBox txTo = new TextBox();
      txTo.Width = winTellAFriend.ClientSize.Width - toCaption.Width -20;
      toCaption.Dock = DockStyle.Left;
      txTo.Dock = DockStyle.Left;
      paEmail.Height = txTo.Height;
      paEmail.Controls.Add(txTo);
      paEmail.Controls.Add(toCaption);
      
      PositionUnder(winTellAFriend, appName, paEmail);

      Label subject = new Label();
      subject.Text = Resources.TellAFriendSubject;
      PositionUnder(winTellAFriend, paEmail, subject);
      
      Label body = new Label();
      body.Text = Resources.TellAFriendBodyLabel;
      PositionUnder(winTellAFriend, subject, body);
      
      TextBox description = new TextBox();
      description.Text = Resources.TellAFriendEmailContent;
      description.Multiline = true;
      description.ScrollBars = ScrollBars.Vertical;
           
      PositionUnder(winTellAFriend, body, description);
      // Unlike the About window, the body box is resized whenever the window resizes, and when it
      // opens: a window shown at its designed size gets no Resize.
      System.EventHandler fill = delegate (object wsender, System.EventArgs we)
         {
        description.Height = winTellAFriend.ClientRectangle.Height - description.Top -5;
         };
      winTellAFriend.Resize += fill;
      winTellAFriend.Load += fill;
      
      winTellAFriend.Text = Resources.TellAFriendTitle;

      MenuItem mnCancel = new MenuItem();
      mnCancel.Text = Resources.Cancel;
      MenuItem mnSend = new MenuItem();
      mnSend.Text = Resources.Send;
      
      // Send stays disabled until the To text passes IsEmailSyntax, and it is checked again on
      // every change.
      mnSend.Enabled = false;
      mnCancel.Click += delegate(object sd, System.EventArgs ev){winTellAFriend.Close();};
      txTo.TextChanged += delegate(object textSender, System.EventArgs textEvt)
         {
        mnSend.Enabled = false;
        string to = txTo.Text;
        if(IsEmailSyntax(to))
           {
          mnSend.Enabled = true;
           }//if
         };//anonymous

      mnSend.Click +=  delegate(object sd, System.EventArgs ev)
         {
        string to = txTo.Text;
        string body_text = description.Text;
        // The completion handler goes through WithControl, so the message box and Close run on the
        // window's thread whichever thread calls it.
        WithXmlRequestDelegate paction = 
           delegate(XmlTextReader rdr)
              {
             WithControl(winTellAFriend, delegate()
                {
               Cursor.Current=Cursors.Default;
               MessageBox.Show(Resources.EmailSentMessage);
               winTellAFriend.Close();
                });//with control
              };//anonymous
        XMLRequester req = Program.Server.getSendEmailrequest(to, body_text, paction);
        req.assignListener(new CursorRequestListener(winTellAFriend, Resources.EmailFailedMessage));
        req.InitiateProcess();
         };//anonymous

      winTellAFriend.Menu = new MainMenu();
      winTellAFriend.Menu.MenuItems.Add(mnCancel);
      winTellAFriend.Menu.MenuItems.Add(mnSend);
      winTellAFriend.ShowDialog();
       }//ShowTellAFriend

       }//Program

   internal class UrlKey
      {
      public string URL;
      public string Key;
      public UrlKey(string u, string k){URL =u; Key = k;}
       }//class
}//namespace
