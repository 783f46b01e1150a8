/*
 * Wraps a SerialCOM instance in managed methods that pin strings and byte arrays and pass pointers
 * to it. A connectOpen flag gates Send and Recv: Open sets it on success and Close clears it. A
 * failed send also clears it, so later calls fail until Open succeeds again. GetPortNames opens
 * and closes each candidate port and clears the flag, so calling it drops any open connection.
 */
using System.Text;
using System.IO.Ports;

namespace Serial
{
	public class SerialGate
	{

		public bool Open(string numCOM, int baud)
		{
			// Names shorter than four characters, such as "COM", are rejected before any port
			// call.
			if(numCOM == null || numCOM.Length < 4)
				return false;

			connectOpen = false;

			// Adds the Win32 device prefix, so "COM12" becomes "\\.\COM12".
			string serialPort = "\\\\.\\" + numCOM;
			unsafe
			{
				fixed(char* pSerialPort = serialPort)
				{
					if(serialCOM.Open(pSerialPort, baud))
						connectOpen = true;

					return connectOpen;

				}
			}
		}


		public bool Close()
		{
			 connectOpen = false ;

			 serialCOM.Close();

			 return true;
		}

		public bool IsExist(string portName)
		{
			bool ret = false ;

			string[] names = SerialPort.GetPortNames();

			foreach(string name in names)
			{				
				if(portName == name)
				{
					ret = true;
				}
			}

			return ret;
		}

		public string[] GetPortNames()
		{
			 string[] allCOM = new string[25] ;
			int cnt = 0;
			bool check = false;

			 connectOpen = false;
			 // i runs from 1 to 25 inclusive, matching the array size, so cnt never exceeds 25.
			 for(int i = 1; i <= allCOM.Length; i ++)
			 {
				 string thisCOM = "COM" + i.ToString();
				 check = false;

				 string serialPort = "\\\\.\\" + thisCOM;
				 unsafe
				 {
					 fixed(char* pSerialPort = serialPort)
					 {
						 if(serialCOM.Open(pSerialPort, 9600))				 
							 check = true;

						 serialCOM.Close();
					 }
				 }

				 if(check)
					allCOM[cnt++] = thisCOM;
			 }
				 

			// Copies only the cnt ports found into an array of exact length.
			string[] ret = new string[cnt];
			for(int i = 0; i < cnt; i ++)
				ret[i] = allCOM[i] ;

			return ret;
		}

		public bool Send(byte [] buff)
		{
			return Send(buff, buff.Length);
		}

		public bool Send(byte[] buff, int numToSend)
		{
			// A zero-length send succeeds even when no port is open.
			if(numToSend == 0)
				return true ;

			if(connectOpen == false)
			{
				return false ;
			}

			// Cleared first so the flag stays false unless the send returns nonzero.
			connectOpen = false ;


			
			unsafe
			{
				fixed(byte* pBuff = buff)
				{
					if(serialCOM.Send(pBuff, numToSend) != 0)
						connectOpen = true;
					else
					{
						connectOpen = false;
					}
					
				}

			}
			

			return connectOpen;
		}

		public bool Send(string buff)
		{
			if(connectOpen == false)
			{
				return false ;
			}

			byte [] buffSend = System.Text.Encoding.Default.GetBytes(buff);

			return Send(buffSend, buffSend.Length);
		}

		public int Recv(ref byte [] buff)
		{

			if(connectOpen == false)
			{
				return 0 ;
			}

			int ret = 0 ;

			
			unsafe
			{
				fixed(byte* pBuff = buff)
				{
					ret = serialCOM.Recv(pBuff, buff.Length);

					// A count larger than the buffer is reported as -1.
					if(ret > buff.Length)
						ret = -1 ;
				}
			}

			
			return ret;
		}

		public byte [] Recv()
		{

			if(connectOpen == false)
			{
				return null ;
			}

			int numRet = 0 ;
			// Reads at most 4096 bytes per call, and the result is trimmed to the count returned.
			byte [] bufRecv = new byte[4096];

			unsafe
			{
				fixed(byte* pBuff = bufRecv)
				{
					numRet = serialCOM.Recv(pBuff, bufRecv.Length);
					byte []ret = new byte[numRet];

					for(int i = 0; i < numRet; i ++)
						ret[i] = bufRecv[i];

					return ret;
				}

			}

		}

		public SerialGate()
		{
		}


		SerialCOM serialCOM = new SerialCOM();
		bool connectOpen = false;
	}
}
