/*
 * Holds serial port settings with defaults COM3, 115200 baud, a timeout of 1000, no parity, 8 data
 * bits and one stop bit, and each setter goes through ChangeProperty. Only ComPort validates its
 * input.
 */
using csem.DataBinding;
using csem.Serialization.ParameterNodes;
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Quanorix.API.Hardware
{
	[ParameterNode()]
	public class SerialPortSettings : NotifyPropertyChanged, IParameterNodeSerializable
	{
		string _comPort = "COM3";
		int _baudrate = 115200;
		int _timeOut = 1000;
		Parity _parity;
		int _dataBits = 8;
		StopBits _stopBits = StopBits.One;

		public SerialPortSettings()
		{
			
		}

		public SerialPortSettings(string comport)
		{
			// A name that fails the ComPort check leaves COM3 in place; only FormatException is
			// caught, so a null argument still throws from Trim.
			try
			{
				ComPort = comport;
			}
			catch(FormatException)
			{
				_comPort = "COM3";
			}
		}

		[ParameterNodeProperty(IgnoreReadingNonExistant = true)]
		public string ComPort
		{
			get
			{
				return _comPort;
			}
			set
			{
				// Input is trimmed and upper-cased first, so " com5 " is stored as "COM5". The
				// match is anchored, so text around the port name, as in "COM5 x", is refused.
				var regEx = new Regex (@"^COM\d+$");
				value = value.Trim().ToUpper();
				// Any digit count passes, so COM0 and COM007 are accepted as well as COM14.
				if(regEx.IsMatch(value))
				{
					// ChangeProperty gets the normalized value, so a name stored through this
					// setter is upper case.
					ChangeProperty(ref _comPort, value);
				}
				else
				{
					throw new FormatException("Enter a valid com port (e.g. COM1, COM14, ...)");
				}
			}
		}

		/// <summary>
		/// Like the settings below it, stored as given with no range check.
		/// </summary>
		[ParameterNodeProperty(IgnoreReadingNonExistant = true)]
		public int Baudrate
		{
			get
			{
				return _baudrate;
			}
			set
			{
				ChangeProperty(ref _baudrate, value);
			}
		}

		[ParameterNodeProperty(IgnoreReadingNonExistant = true)]
		[DisplayName("Time Out")]
		public int TimeOut
		{
			get
			{
				return _timeOut;
			}
			set
			{
				ChangeProperty(ref _timeOut, value);
			}
		}

		[ParameterNodeProperty(IgnoreReadingNonExistant = true)]
		[DisplayName("Parity")]
		public Parity PortParity
		{
			get
			{
				return _parity;
			}
			set
			{
				ChangeProperty(ref _parity, value);
			}
		}

		[ParameterNodeProperty(IgnoreReadingNonExistant = true)]
		[DisplayName("Data Bits")]
		public int DataBits
		{
			get
			{
				return _dataBits;
			}
			set
			{
				ChangeProperty(ref _dataBits, value);
			}
		}

		[ParameterNodeProperty(IgnoreReadingNonExistant = true)]
		[DisplayName("Stop Bits")]
		public StopBits StopBits
		{
			get
			{
				return _stopBits;
			}
			set
			{
				ChangeProperty(ref _stopBits, value);
			}
		}

        public void SetConfig(ParameterNode node)
        {

        }

        public ParameterNode GetConfig()
        {
            return null;
        }
    }
}
