/*
 * Holds a host address as text and a port number that defaults to 23, and converts them to an
 * IPEndPoint or an "address:port" string. The parameterless constructor looks up the local host,
 * takes its first address, and remembers it so ShouldSerializeAddress reports only a changed
 * address. ToIPEndPoint needs a literal IP, which ResolveAddress can put in place of a host name.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Net;

namespace DraraTix.TransPort
{
	public class IPEndPointHelper
	{
		private string _address;
		private string localAddress = "";
		private int _port = 23;

		public IPEndPointHelper()
		{
			IPHostEntry iphostentry = Dns.GetHostEntry(Dns.GetHostName());
			if (iphostentry.AddressList.Length > 0)
			{
				this.Address = new IPEndPoint(iphostentry.AddressList[0], 23).Address.ToString();
			}
			localAddress = this.Address;
		}


		public IPEndPointHelper(IPEndPoint ipEndPoint)
		{
			this.Address = ipEndPoint.Address.ToString();
		}

		public string Address
		{
			get {return _address;}
			set 
			{ 
				if (_address != value )
				{
					_address = value;
				}
				
				if ( _address.IndexOf(":") > 0)
				{
					_address = value;
				}
				      
			}
		}
		
		protected bool ShouldSerializeAddress()
		{
			return _address != localAddress;
		}
		


		[DefaultValue(23)]
		public int Port
		{
			get {return _port;}
			set {_port = value;}
		}


		public IPEndPoint ToIPEndPoint() 
		{ 
			return new IPEndPoint(IPAddress.Parse(_address), _port); 
		}

		internal static IPHostEntry Resolve(string address)
		{
			 return Dns.GetHostEntry(address);
		}

		public bool ResolveAddress()
		{
			Regex ip = new Regex(@"((\d){1,3}\.){3}(\d){1,3}");
			if ( ip.IsMatch(_address)) return true;

			IPHostEntry iphostentry = Dns.GetHostEntry(_address);
			if (iphostentry.AddressList.Length > 0)
			{
				this.Address = iphostentry.AddressList[0].ToString();
				return true;
			}
			else return false;
		}


		public override string ToString()
		{
			return string.Format("{0}:{1}",Address,Port);
		}


		/// <summary>
		/// "host:8080" gives Address "host" and Port 8080. A missing or leading colon, or a port
		/// that is not a number, throws FormatException with any parse error as the inner
		/// exception. The parameterless constructor used here also performs a DNS lookup.
		/// </summary>
		public static IPEndPointHelper FromString(string addressAndPort)
		{
			IPEndPointHelper ipep = null;
			Exception formatException = null;
			try
			{
				if (addressAndPort.IndexOf(":") > 0)
				{
					string[] splits = addressAndPort.Split(':');
					if (splits.GetUpperBound(0) > 0)
					{
						ipep = new IPEndPointHelper();
						ipep.Address = splits[0];
						ipep.Port = int.Parse(splits[1]);
						return ipep;
					}
				}
			}
			catch(Exception ex)
			{
				formatException = ex;
			}
			throw new FormatException("Invalid input string", formatException);
		}
	}
}
