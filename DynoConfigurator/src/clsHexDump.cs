/*
 * Prints a hex dump to the console in rows of 20 values. Each value appears as at least two hex
 * digits, followed by the same 20 as characters, with codes outside 32 to 127 shown as a dot.
 * Every row starts with the current time. The three overloads take a string, a byte array, or a
 * char array with an explicit length, and all share this layout. The last partial row is padded
 * with three spaces per missing value, so its character column lines up with the full rows.
 */
using System;

namespace DynoConfigurator
{
	public class clsHexDump
	{
		public void DisplayHexDumpToConsole(string strMsg)
		{
			int nMaxX = 20;
			if(!String.IsNullOrEmpty(strMsg))
			{
				int nLen=strMsg.Length;
				int nLines =  nLen / nMaxX  ;
				int nRem = nLen % nMaxX ;
				// nCurrentY counts finished rows, so nCurrentY*nMaxX is the index where the row
				// being echoed as characters starts.
				int nCurrentY=0;

				Console.WriteLine("\nHex Dump : {0}",DateTime.Now );
				Console.Write("{0} ",DateTime.Now );

				for(int i=0;i<nLen;i++)
				{
					// X2 sets only a minimum width, so a char above 0xFF prints with more than two
					// digits and shifts the rest of the row.
					Console.Write("{0:X2} ",(int)strMsg[i]);

					if(((i+1) % nMaxX) == 0 )
					{
						for(int j=0;j<nMaxX;j++)
						{
							int posdata = nCurrentY*nMaxX+j;
                            if (strMsg[posdata] >= (char)32 && strMsg[posdata] <= (char)127 )
								Console.Write("{0} ",strMsg[posdata]);
									else Console.Write(". ");
						}
						Console.WriteLine();
						// Writes the next row's timestamp right away, so when the length is a
						// multiple of 20 the dump ends with a timestamp on an otherwise empty
						// line.
						Console.Write("{0} ",DateTime.Now );
						nCurrentY++;
					}
				}
				// For example, 45 values give two full rows and then nRem 5, so 15 gaps of three
				// spaces come before the five trailing characters.
				if(nRem!=0)
				{
					for(int k=0;k<nMaxX-nRem;k++)
					{
						Console.Write("   ");
					}
				}
				for(int m=0;m<nRem;m++)
				{
					int posdata = nCurrentY*nMaxX+m;
                    if (strMsg[posdata] >= (char)32 && strMsg[posdata] <= (char)127 )
						Console.Write("{0} ",strMsg[posdata]);
							else Console.Write(". ");
				}
				Console.WriteLine();
			}
		}
        // Overload taking a byte buffer
        public void DisplayHexDumpToConsole(byte[] byteData)
        {
            int nMaxX = 20;
            
            // A null array throws here on Length, and an empty one prints nothing; the string
            // overload skips both null and empty input quietly.
            if (byteData.Length > 0)
            {
                int nLen = byteData.Length;
                int nLines = nLen / nMaxX;
                int nRem = nLen % nMaxX;
                int nCurrentY = 0;

                Console.WriteLine("\nHex Dump : {0}", DateTime.Now);
                Console.Write("{0} ", DateTime.Now);

                for (int i = 0; i < nLen; i++)
                {
                    Console.Write("{0:X2} ", (int)byteData[i]);

                    if (((i + 1) % nMaxX) == 0)
                    {
                        for (int j = 0; j < nMaxX; j++)
                        {
                            int posdata = nCurrentY * nMaxX + j;
                            char a = (char)byteData[posdata];
                            if (byteData[posdata] >= 32 && byteData[posdata] <= 127)
                                Console.Write("{0} ", a);
                            else Console.Write(". ");
                        }
                        Console.WriteLine();
                        Console.Write("{0} ", DateTime.Now);
                        nCurrentY++;
                    }
                }
                if (nRem != 0)
                {
                    for (int k = 0; k < nMaxX - nRem; k++)
                    {
                        Console.Write("   ");
                    }
                }
                for (int m = 0; m < nRem; m++)
                {
                    int posdata = nCurrentY * nMaxX + m;
                    char a = (char)byteData[posdata];
                    if (byteData[posdata] >= 32 && byteData[posdata] <= 127)
                        Console.Write("{0} ", a);
                    else Console.Write(". ");
                }
                Console.WriteLine();
            }
        }

		/// <summary>
		/// nLen, not the array length, bounds the dump; it must not exceed byteData.Length, and
		/// zero or less prints nothing.
		/// </summary>
		public void DisplayHexDumpToConsole(char [] byteData,int nLen)
		{
			int nMaxX = 20;

            if (nLen > 0)
			{
				int nDataLen = nLen;
				int nLines = nDataLen / nMaxX;
				int nRem = nDataLen % nMaxX;
				int nCurrentY = 0;

				Console.WriteLine("\nHex Dump : {0}",DateTime.Now );
				Console.Write("{0} ",DateTime.Now );

				for(int i=0;i<nLen;i++)
				{
					Console.Write("{0:X2} ",(int)byteData[i]);

					if(((i+1) % nMaxX) == 0 )
					{
						for(int j=0;j<nMaxX;j++)
						{
							int posdata = nCurrentY*nMaxX+j;
							if(byteData[posdata] >= (char)32 && byteData[posdata] <= (char)127 )
								Console.Write("{0} ",byteData[posdata]);
									else Console.Write(". ");
						}
						Console.WriteLine();
						Console.Write("{0} ",DateTime.Now );
						nCurrentY++;
					}
				}
				if(nRem!=0)
				{
					for(int k=0;k<nMaxX-nRem;k++)
					{
						Console.Write("   ");
					}
				}
				for(int m=0;m<nRem;m++)
				{
					int posdata = nCurrentY*nMaxX+m;
					if(byteData[posdata]>=(char)32 && byteData[posdata] <=(char)127)
						Console.Write("{0} ",byteData[posdata]);
							else Console.Write(". ");
				}
				Console.WriteLine();
			}
		}			


	}
}
