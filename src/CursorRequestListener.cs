/*
 * Tracks a form's top-level menu around an asynchronous request. When the request starts, it saves
 * each menu item's Enabled flag, disables every item and shows the wait cursor. On completion,
 * cancellation or failure it puts the saved flags back; the cancel and failure paths also reset
 * the cursor, and failure shows and logs the message. Each callback runs through
 * Program.WithControl with the form, and ProcessInitiated must run first because the other
 * callbacks read the saved flags.
 */
using System;
using System.Windows.Forms;
using ObtaTixLib;

namespace ObtaTix
{
	/// Summary description for CursorRequestListener.
	public class CursorRequestListener : AsynchListenerAdapter
	{
		public CursorRequestListener(Form f, string failMessage) : base()
		{
			this.f = f;
			message = failMessage;
		}

		public override void Complete( AsynchProcess p ) 
		{
			Program.WithControl(f,
			           delegate()
		              {
		                  if(f.Menu != null)
		                  {
              			  	// Restores by index, so the menu must still have at least as many
              			  	// items as when the flags were saved.
              			  	for(int i = 0; i < enabled.Length; i++)
              			  	{
              			  	  MenuItem m = f.Menu.MenuItems[i];
              			  	  m.Enabled = enabled[i];
          			  	  }
                  		}
		              }
		);
		}
        
		public override void ProcessInitiated( AsynchProcess p )
		{
		  Program.WithControl(f,
		    delegate()
		    {
		      if(f.Menu != null)
		      {
		        // The array is sized to the current item count, so a later restore covers exactly
		        // the items present at start.
		        enabled = new bool[f.Menu.MenuItems.Count];
			  	  for(int i = 0; i < enabled.Length; i++)
			  	  {
			  	    MenuItem m = f.Menu.MenuItems[i];
			  	    enabled[i] = m.Enabled;
			  	    m.Enabled = false;
		  	    }
		      }	      
		      Cursor.Current = Cursors.WaitCursor;
		    });
		}
		
		public override void CancelInitiated (AsynchProcess p, bool isSynchronous)
		{
			Program.WithControl(f,
			             delegate()
			             {
		                  Cursor.Current = Cursors.Default;
		                  if(f.Menu != null)
		                  {
              			  	for(int i = 0; i < enabled.Length; i++)
              			  	{
              			  	  MenuItem m = f.Menu.MenuItems[i];
              			  	  m.Enabled = enabled[i];
          			  	  }
                  		}
			             }
		);		  
		}
		
		public override void Exception(AsynchProcess p)
		{
			Program.WithControl(f, 
			             delegate()
			             {
			               Cursor.Current = Cursors.Default;
			               MessageBox.Show(message);
			               Program.LogToConsole(message, p.getException());
        		      // re-enable the menu items
        		      if(f.Menu != null)
        		      {
        			  	for(int i = 0; i < enabled.Length; i++)
        			  	{
        			  	  MenuItem m = f.Menu.MenuItems[i];
        			  	  m.Enabled = enabled[i];
    			  	  }
            		  }
			             }
			);
		}
		
		private Form f;
		private string message;
		/// <summary>
		/// Enabled flag of each top-level menu item by index, filled by ProcessInitiated and null
		/// until then.
		/// </summary>
		private bool[] enabled;
	}
}
