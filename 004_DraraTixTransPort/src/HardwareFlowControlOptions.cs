/*
 * Exposes four flow-control flags that are stored on a ComPort. Each setter writes the port field
 * and calls SetDCB straight away, so the port must be set before any property is used. AllOn and
 * AllOff set all four between BeginDCBUpdate and EndDCBUpdate when the port is open, and set them
 * directly otherwise.
 */
using System.Collections;
using System.Text;
using System.ComponentModel;

namespace DraraTix.TransPort
{
	public class HardwareFlowControlOptions
	{
		internal ComPort _port;

		internal HardwareFlowControlOptions(ComPort port){_port = port;}

		public void AllOn()
		{
			if (_port != null && _port.Open) _port.BeginDCBUpdate();
			this.UseDtr = true;
			this.UseRts = true;
			this.RequireCts = true;
			this.RequireDsr = true;
			if (_port != null && _port.Open) _port.EndDCBUpdate();
		}

		public void AllOff()
		{
			if (_port != null && _port.Open) _port.BeginDCBUpdate();
			this.UseDtr = false;
			this.UseRts = false;
			this.RequireCts = false;
			this.RequireDsr = false;
			if (_port != null && _port.Open) _port.EndDCBUpdate();
		}
		
		internal ComPort Port
		{
			get {return _port;}
			set {_port = value;}
		}

		[DefaultValue(false)]
		public bool UseDtr
		{
			get { return _port._UseDTR; }
			set { _port._UseDTR = value; _port.SetDCB(); }
		}


		[DefaultValue(false)]
		public bool UseRts
		{
			get { return _port._UseRTS; }
			set { _port._UseRTS = value; _port.SetDCB(); }
		}

		[DefaultValue(false)]
		public bool RequireCts
		{
			get { return _port._RequireCTS; }
			set { _port._RequireCTS = value; _port.SetDCB(); }
		} 

		[DefaultValue(false)]
		public bool RequireDsr
		{
			get { return _port._RequireDSR; }
			set { _port._RequireDSR = value; _port.SetDCB(); }
		}

		/// <summary>
		/// Lists the flags that are on, in a fixed order separated by ", ", for example
		/// "RequireCTS, UseDTR", or returns "None" when all are off.
		/// </summary>
		public override string ToString()
		{
			ArrayList a = new ArrayList();
			if (_port._RequireCTS) a.Add("RequireCTS");
			if (_port._RequireDSR) a.Add("RequireDSR");
			if (_port._UseDTR) a.Add("UseDTR");
			if (_port._UseRTS) a.Add("UseRTS");

			if (a.Count> 0)
			{
				StringBuilder s = new StringBuilder();
				for (int i = 0; i < a.Count-1; i++)
				{
					s.Append( a[i] + ", ");
				}
				s.Append(a[a.Count-1]);
				return s.ToString();
			}
			else return "None";
		}
	}
}
