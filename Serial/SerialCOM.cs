using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Serial
{
	/// <summary>
	/// The port under SerialGate, on System.IO.Ports.SerialPort. Failures answer false or 0, never
	/// an exception; Recv returns only what has already arrived and never blocks.
	/// </summary>
	public unsafe class SerialCOM
	{
		public bool Open(char* name, int baud)
		{
			Close();

			// SerialPort refuses the "\\.\" device prefix that SerialGate puts before the name.
			string portName = new string(name);
			if(portName.StartsWith("\\\\.\\"))
				portName = portName.Substring(4);

			try
			{
				port = new SerialPort(portName, baud);
				port.Open();
				return true;
			}
			catch(Exception)
			{
				port = null;
				return false;
			}
		}

		public void Close()
		{
			if(port != null)
				port.Close();
			port = null;
		}

		public int Send(byte* buff, int count)
		{
			if(port == null)
				return 0;

			byte[] data = new byte[count];
			Marshal.Copy((IntPtr)buff, data, 0, count);
			try
			{
				port.Write(data, 0, count);
			}
			catch(Exception)
			{
				return 0;
			}
			return count;
		}

		public int Recv(byte* buff, int size)
		{
			if(port == null)
				return 0;

			try
			{
				int count = Math.Min(port.BytesToRead, size);
				if(count <= 0)
					return 0;

				byte[] data = new byte[count];
				count = port.Read(data, 0, count);
				Marshal.Copy(data, 0, (IntPtr)buff, count);
				return count;
			}
			catch(Exception)
			{
				return 0;
			}
		}

		SerialPort port;
	}
}
