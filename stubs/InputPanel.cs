// Stand-in for the device's soft keyboard (Microsoft.WindowsCE.Forms.InputPanel), which exists
// only on the handheld. It keeps the Enabled state and reports the whole screen as the visible
// desktop; no keyboard is shown.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		private bool enabled;

		public event EventHandler EnabledChanged;

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				if (enabled == value)
				{
					return;
				}
				enabled = value;
				if (EnabledChanged != null)
				{
					EnabledChanged(this, EventArgs.Empty);
				}
			}
		}

		public Rectangle VisibleDesktop
		{
			get { return Screen.PrimaryScreen.WorkingArea; }
		}
	}
}
