/*
 * Reads and rewrites a plain-text configuration file of TAG=value lines and turns some of its
 * entries into serial port settings. Blank lines and lines starting with '*' or '#' are skipped
 * when reading and copied unchanged when writing. The getters each read one tag through
 * ReadSerialPortConfig and fall back to fixed defaults when the tag is absent, empty or invalid.
 * GetPortConfiguration combines them with fixed framing (8 data bits, no parity, one stop bit, no
 * handshake), and the port checks compare a name with the system's current port list.
 */
using System;
using System.IO;
using System.IO.Ports;
using MiriTor.Serial;
using Parity = System.IO.Ports.Parity;
using StopBits = System.IO.Ports.StopBits;
using Handshake = System.IO.Ports.Handshake;
using SerialPort = System.IO.Ports.SerialPort;


namespace DynoConfigurator
{
    class clsPortConfiguration
    {
        static private string strApplicationInstallDirectory;
        /// <summary>
        /// Temporary file used while rewriting; the name is relative, so it is created in the
        /// process's current working directory.
        /// </summary>
        static private string FILENAME_TEMP_CONFIG = "FileConfig.$FT";
        /// <summary>
        /// Path of the configuration file; every read and write opens it afresh.
        /// </summary>
        private string strFullPathName = "";

        public clsPortConfiguration(string strPathName)
        {
            strFullPathName = strPathName;    
        }



        /// <summary>
        /// On success returns true and sets strPortConfig to the trimmed text after the first '='
        /// of the first matching line; on false it is left untouched. A line matches when the tag
        /// appears anywhere in it, ignoring case, so with tag SERIAL_PORT a line
        /// "MY_SERIAL_PORT=COM3" also matches.
        /// </summary>
        public Boolean ReadSerialPortConfig(string strTagToFind,ref string strPortConfig)
        {
            StreamReader objReadWrite = null;

            try
            {
                bool bFound = false;

                if (!File.Exists(strFullPathName))
                {

                    return false;
                }

                objReadWrite = new StreamReader(strFullPathName);
                string strConfigString = "";

                int nPos = 0;

                while ((strConfigString = objReadWrite.ReadLine()) != null)
                {

                    if (strConfigString.Trim().Length == 0)
                    {
                        continue;
                    }
                    
                    strConfigString = strConfigString.Trim();

                    // else two strings , take first string
                    if (strConfigString[0] == '*')
                    {
                        continue;
                    }
                    else if (strConfigString[0] == '#')
                    {
                        continue;
                    }
                    nPos = strConfigString.IndexOf(strTagToFind, System.StringComparison.OrdinalIgnoreCase);
                    if (nPos != -1)
                    {
                        // We have searched tag, now extract Value

                        nPos = strConfigString.IndexOf('=');
                        // A matching line without '=' ends the search with false rather than going
                        // on to later lines.
                        if (nPos == -1)
                        {
                            objReadWrite.Close();
                            return false;
                        }
                        strPortConfig = strConfigString.Substring(nPos + 1);
                        strPortConfig = strPortConfig.Trim();
                        bFound = true;
                        break;
                    }
                }
                objReadWrite.Close();
                return bFound;


            }
            catch (Exception e)
            {
                // Errors become a false result; the message is not passed on.
                String strMsg = "Error : Message "+e.Message;
               if (objReadWrite != null)
                    objReadWrite.Close();

                return false;
    
            }


        }


        /// <summary>
        /// Rewrites through the temporary file: every matching line is replaced with "tag=value", a
        /// new line is appended when none matched, and the copy then overwrites the original. Kept
        /// lines are written trimmed. A missing file is created holding only the new entry.
        /// </summary>
        public Boolean WriteSerialPortConfig(string strTagToFind, string strPortData)
        {
            StreamWriter objWrite = null;
            StreamReader objReadOrig = null;

            string strData="";

            try
            {
                bool bDone = false;
                if (!File.Exists(strFullPathName))
                {
                    // Create Fresh file
                    // Place Port Name

                    objWrite = File.CreateText(strFullPathName);                    
                    strData = strTagToFind + "=" + strPortData;
                    objWrite.WriteLine(strData);
                    objWrite.Close();
                    return true;
                }

                objReadOrig = File.OpenText(strFullPathName);
                objWrite = File.CreateText(FILENAME_TEMP_CONFIG);

                bool bTagFound = false;
                
                while ((strData = objReadOrig.ReadLine()) != null)
                {
                    if (strData.Trim().Length == 0)
                    {
                        objWrite.WriteLine("");
                        continue;
                    }
                    
                    strData = strData.Trim();
                    
                    // Copy blindly
                    if (strData[0] == '*' || strData[0] == '#')
                    {
                        objWrite.WriteLine(strData);                      
                        continue;
                    }

                    // else two strings , take first string
                    int nPos = strData.IndexOf(strTagToFind, System.StringComparison.OrdinalIgnoreCase);
                    if (nPos == -1)
                    {
                        objWrite.WriteLine(strData);
                        continue;
                    }

                    // we have found Tag, write port name here
                    nPos = strData.IndexOf('=');
                    // A matched line without '=' returns false before the copy-back, so the
                    // original file stays as it was.
                    if (nPos == -1)
                    {
                        objReadOrig.Close();
                        objWrite.Close();
                        return false;
                    }

                    String strWriteCfg = strTagToFind + "=" + strPortData;
                    objWrite.WriteLine(strWriteCfg);
                    bTagFound = true;
                    bDone = true;
                   
                }

                if( !bTagFound ) // we didn't find TAG, Write tag and exit
                {
                    strData = strTagToFind + "=" + strPortData;
                    objWrite.WriteLine(strData);
                    bDone = true;
                }

                objReadOrig.Close();
                objWrite.Close();
                if (bDone)
                {
                    // copy file back with whatever name was there
                    File.Copy(FILENAME_TEMP_CONFIG, strFullPathName, true);
                    File.Delete(FILENAME_TEMP_CONFIG);
                }
                return (bDone);
            }
            catch (Exception e)
            {
                String strMsg = "Error : Message "+ e.Message;
                 if(objReadOrig != null)
                     objReadOrig.Close();
                 if (objWrite != null)
                     objWrite.Close();
                 return false;
    
            }


        }


        /// <summary>
        /// Reads VERIFY_ITERATIONS. A missing, empty, zero or non-numeric value gives 12, 100 or
        /// more is capped at 100, and other values are returned as parsed: "250" gives 100 and "5"
        /// gives 5.
        /// </summary>
        public int GetVerifyRetryIteration()
        {
            string strPortData = "";
            int nRet = 12;
            
            try
            {
                bool bRet = ReadSerialPortConfig("VERIFY_ITERATIONS",ref strPortData);
                if (bRet == false)
                {
                    return nRet;
                }
                if (strPortData.Length == 0)
                {
                    return nRet;
                }
                int nVal = Convert.ToInt32(strPortData);
                if (nVal == 0)
                {
                    return nRet;
                }

                if(nVal >=100)
                    return 100;

                return nVal;

                
            }
            catch (Exception e)
            {
                String strMsg = "GetVerifyRetryIteration :"+ e.Message;
                return nRet;
            }
        }

        /// <summary>
        /// Reads SERIAL_BAUD_RATE and accepts only the listed rates; any other number, such as
        /// 14400, or a missing or non-numeric value gives 19200.
        /// </summary>
        public int GetBaudRateConfiguration()
        {
            string strPortData = "";
            int nRet = 19200;

            bool bRet = ReadSerialPortConfig("SERIAL_BAUD_RATE", ref strPortData);
            if (bRet == false)
            {
                return nRet;
            }
            if (strPortData.Length == 0)
            {
                return nRet;
            }

            try
            {
                int nVal = Convert.ToInt32(strPortData);
                if (nVal == 0)
                {
                    return nRet;
                }

                switch (nVal)
                { 
                    case(9600):
                    case(19200):
                    case (38400):
                    case (57600):
                    case (76800):
                    case (115200):
                        return nVal;
                    default:
                        return nRet;
                }
                
            }
            catch (Exception e)
            {
                String strMsg = "GetBaudRateConfiguration :" + e.Message;
                return nRet;
            }

        }


        /// <summary>
        /// Fills objSerial from the file, with COM1 as the port name when SERIAL_PORT is missing or
        /// empty; always returns true.
        /// </summary>
        public bool GetPortConfiguration(ref sSerialConfig objSerial)
        {
            string strPortData = "";

            bool bRet = ReadSerialPortConfig("SERIAL_PORT", ref strPortData);
            if (bRet == false)
            {
                objSerial.strPortName = "COM1";
            }
            else
            {
                if (strPortData.Length > 0)
                    objSerial.strPortName = strPortData;
                else
                    objSerial.strPortName = "COM1";

                // This exact value names the device by its FTDI description instead of a COM name.
                // The device is opened through the serial library only to ask for its COM port
                // number and then disposed; a number of 7 gives "COM7".
                if (strPortData == "FTDI,DESCRIPTION=DD Serial Dyno")
                {
                    // Warning! multiple FTDI devices may have the same description and hence can't be differentiated

                    INativeSerialPort iPort = MiriTor.Serial.FTDI_SerialPort.OpenByDescription("DD Serial Dyno", true);
                    long comPortNum = ((MiriTor.Serial.FTDI_SerialPort)iPort).GetComPortNumber();
                    ((MiriTor.Serial.FTDI_SerialPort)iPort).Dispose();

                    objSerial.strPortName = string.Format("COM{0}", comPortNum);
                }
            }
            // Only the baud rate comes from the file; the other framing settings are fixed.
            objSerial.nSerialBaudRate = GetBaudRateConfiguration();
            objSerial.eParity = Parity.None;
            objSerial.eStopBits = StopBits.One;
            objSerial.nDataBits = 8;
            objSerial.eHandshake = Handshake.None;
            return true;



        }

        // This function has to be a part of the global function reference
        static public bool GetAllAvailableComPorts(ref string[] strAllCOMPorts)
        { 
            // Replaces whatever array the caller passed with the current system port list, sorted
            // as strings so "COM10" comes before "COM2"; returns false when there are no ports.
            strAllCOMPorts = SerialPort.GetPortNames();
            if (strAllCOMPorts.Length > 0)
            {
                Array.Sort(strAllCOMPorts);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the configured name with each available port by exact, case-sensitive equality;
        /// on no match strErrMsg gets the message and false is returned.
        /// </summary>
        public bool IsPortConfigurationAvailable(sSerialConfig obj,ref string strErrMsg)
        {
            // The call replaces this 50-element array, so its size does not limit the result.
            string[] strAvailPorts = new string[50];
            GetAllAvailableComPorts(ref strAvailPorts);
            if (strAvailPorts.Length == 0)
            {
                strErrMsg = "Com Port [" + obj.strPortName + "] not part of available Com Ports";
                return false;
            }
            for (int i = 0; i < strAvailPorts.Length; i++)
            {
                if (strAvailPorts[i] == obj.strPortName)
                    return true;
            }

            strErrMsg = "Com Port [" + obj.strPortName + "] not part of available Com Ports";

            return false;
        }


        /// <summary>
        /// Same check as the overload above, for a bare port name.
        /// </summary>
        public bool IsPortConfigurationAvailable(string strPortName, ref string strErrMsg)
        {
            string[] strAvailPorts = new string[50];
            GetAllAvailableComPorts(ref strAvailPorts);
            if (strAvailPorts.Length == 0)
            {
                strErrMsg = "Com Port [" + strPortName + "] not part of available Com Ports";
                return false;
            }
            for (int i = 0; i < strAvailPorts.Length; i++)
            {
                if (strAvailPorts[i] == strPortName)
                    return true;
            }

            strErrMsg = "Com Port [" + strPortName + "] not part of available Com Ports";

            return false;
        }
    }
}
