/*
 * Reads and writes the data bits, parity, stop bits and baud rate kept in fields of a ComPort.
 * While the port is closed, a setter only stores the value. While it is open, the setter stores
 * the value and calls SetDCB, and on failure restores the old value and throws
 * ComPortConfigurationException. ToString writes the settings in the form "8N1, 19200", which
 * Parse reads back.
 */
using System;
using System.Text;
using System.ComponentModel;

namespace DraraTix.TransPort
{
	public class LineSettingsType
	{
		internal ComPort _port;

		public LineSettingsType(ComPort port) { _port = port; }

		internal ComPort Port
		{
			get {return _port;}
			set {_port = value;}
		}


		[DefaultValue(19200)]
		public int Baud
		{
			get { return _port._Baud; }
			set 
			{ 
				if (!(_port.Open))
				{
					_port._Baud = value;
				}
				else
				{
					// Keeping the old value lets a rejected rate leave the port exactly as it was.
					int c = _port._Baud;
					_port._Baud = value;
					if (!_port.SetDCB() )
					{
						_port._Baud = c;
						throw new ComPortConfigurationException(ErrorCodes.InvalidBaud);
					}
				}
			}
		}


		[DefaultValue(8)]
		public int DataBits
		{	
			get { return _port._DataBits; }
			set 
			{ 
				// The range 5 to 8 is checked even while the port is closed.
				if ( value < 5 || value > 8 ) throw new System.ArgumentOutOfRangeException("DataBits");
	
				if (!(_port.Open))
				{
					_port._DataBits = (byte)value;
				}
				else
				{
					byte c = _port._DataBits;
					_port._DataBits = (byte)value;
					if (!_port.SetDCB() )
					{
						_port._DataBits = c;
						throw new ComPortConfigurationException(ErrorCodes.InvalidDataBits);
					}
				}
			}
		}


		[DefaultValue(ParityType.None)]
		public ParityType Parity
		{
			get { return (ParityType)_port._Parity; }
			set 
			{ 
				if (!(_port.Open))
				{
					_port._Parity = (byte)value;
				}
				else
				{
					byte c = _port._Parity;
					_port._Parity = (byte)value;
					if (!_port.SetDCB() )
					{
						_port._Parity = c;
						throw new ComPortConfigurationException(ErrorCodes.InvalidParity);
					}
				}
			}
		}

		[DefaultValue(StopBitsType.One)]
		public StopBitsType StopBits
		{
			get { return (StopBitsType)_port._StopBits; }
			set 
			{ 
				if (!(_port.Open))
				{
					_port._StopBits = (byte)value;
				}
				else
				{
					byte c = _port._StopBits;
					_port._StopBits = (byte)value;
					if (!_port.SetDCB() )
					{
						_port._StopBits = c;
						throw new ComPortConfigurationException(ErrorCodes.InvalidStopBits);
					}
				}
			}
		}

		/// <summary>
		/// <para>Returns the line settings descriptor of the serial port. </para>
		/// </summary>
		public override string ToString()
		{
			StringBuilder s = new StringBuilder();
			s.Append( DataBits.ToString() );
			
			switch(Parity)
			{
				case ParityType.Even : s.Append("E"); break;
				case ParityType.Mark : s.Append("M"); break;
				case ParityType.None : s.Append("N"); break;
				case ParityType.Odd : s.Append("O"); break;
				case ParityType.Space : s.Append("S"); break;
			}
			
			switch (StopBits)
			{
				case StopBitsType.One	: s.Append("1"); break;
				case StopBitsType.OnePointFive : s.Append("1.5"); break;	//per Windows "built-in" arrangement										
				case StopBitsType.Two : s.Append("2"); break;
			}

			s.Append(", "+Baud.ToString());

			return s.ToString();
		}

		/// <summary>
		/// Parses the given lineSettingsDescriptor and sets the LineSettings accordingly.
		/// </summary> 
		/// <param name = "lineSettingsDescriptor"  >"7E1200", "7E1,200"</param>
		/// <example>
		/// <para>"7E1200", "7E1,200"</para>
		/// </example>
		public bool Parse(string lineSettingsDescriptor)
		{
			// The shortest accepted form is three characters with the data bits first, such as
			// "8N1".
			if (lineSettingsDescriptor.Length < 3 || !(Char.IsDigit(lineSettingsDescriptor[0])) ) return false;

			int dataBits;
			ParityType parity;
			StopBitsType stopBits;
			string[] splits;
			int newBaud;

			try
			{
				lineSettingsDescriptor = lineSettingsDescriptor.ToUpper();
		
				// A digit such as '9' parses here, but DataBits then rejects it and the method
				// returns false.
				dataBits = int.Parse(lineSettingsDescriptor[0].ToString());
				switch(lineSettingsDescriptor[1])
				{
					case 'E': parity = ParityType.Even; break; 
					case 'M': parity = ParityType.Mark; break; 
					case 'N': parity = ParityType.None; break; 
					case 'O': parity = ParityType.Odd; break; 
					case 'S': parity = ParityType.Space; break;
					default : return false;
				}


				// Stop bits are read from index 2: "8N2" gives Two, "8N1.5,9600" finds "1.5"
				// starting at index 2 and gives OnePointFive, and otherwise a '1' gives One.
				if (lineSettingsDescriptor[2] == '2')
					stopBits = StopBitsType.Two;
				else if (lineSettingsDescriptor.Length >= 5 && lineSettingsDescriptor.IndexOf("1.5",2,3) > -1)
					stopBits = StopBitsType.OnePointFive; 
				else if (lineSettingsDescriptor[2] == '1')
					stopBits = StopBitsType.One;
				else return false;
				
				//get the baud. only if there is a comma
				splits = lineSettingsDescriptor.Split(',');
				// Without a comma the baud rate is left unchanged, so in "7E1200" the trailing
				// digits are ignored, while "7E1,1200" sets 1200.
				newBaud = this.Baud;
				if (splits.Length > 1)
					newBaud = int.Parse( splits[1].Trim());
						
				// The values are applied one at a time. If a later setter throws on an open port,
				// the method returns false, but the settings already applied stay in place.
				this.DataBits = dataBits;
				this.Parity = parity;
				this.StopBits = stopBits;
				this.Baud = newBaud;

				return true;
			}
			catch
			{
				return false;
			}
			
		}


	}  // LineSettingsType
}
