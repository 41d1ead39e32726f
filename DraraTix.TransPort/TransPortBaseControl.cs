/*
 * Abstract base for the library's Windows Forms controls. It reports a label with the assembly
 * version, tells whether the control is sited in a designer, and finds the nearest enclosing form.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

namespace DraraTix.TransPort
{
	public abstract class TransPortBaseControl : System.Windows.Forms.Control
	{
		#region Constructor Code
		protected TransPortBaseControl ()
		{
		}
		#endregion // Constructor Code
		
		#region Public Properties
		public string About
		{
			get
			{
				string version	= typeof (TransPortBaseComponent).Assembly.GetName().Version.ToString();
				string output	= string.Format ("{0} {1}", "TransPortCF2006", version);
				return output;
			}
		}

		internal bool DesignMode
		{
			get
			{
				if (Site != null && Site.DesignMode)
					return true;

				return false;
			}
		}
		#endregion // Public Properties

		#region Public Methods
		public System.Windows.Forms.Form FindImmediateForm()
		{
			System.Windows.Forms.Control item	= this;
			// The search starts at the parent, so the control itself is never returned. It climbs
			// until it reaches a Form or runs out of parents, in which case it returns null.
			while (item != null)
			{
				item	=	item.Parent;
				if (item is System.Windows.Forms.Form)
				return item as System.Windows.Forms.Form;
			}

			return null;
		}
		#endregion // Public Methods
	}
}
