using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Ports;

namespace DynoConfigurator
{
    class clsUtilities
    {
        public static string strDummySerialIdentificationNo = "DUMMY SERIAL NO.";
        
        public static bool Registry_GetSerialId(ref string strSerialId)
        {
            string sPathFile = clsConfiguration.GetDynoSerialConfigPathName();
            return ReadSerialNumberFromFile(sPathFile, ref strSerialId);
        }

        /// <summary>
        /// Despite the Registry_ prefix, both of these read and write the serial configuration
        /// file, not the registry.
        /// </summary>
        public static bool Registry_SaveSerialId(string strSerialId)
        {
            return WriteSerialNumberToFile(strSerialId);
        }
        /// <summary>
        ///  Function that reads the serial number from a local file
        /// </summary>
        /// <param name="fullPath">[In] string contains the path where the the file containing serial number is located</param>
        /// <param name="result">[In/Out] String representing the Dyno Serial number, left unchanged if none is found</param>
        /// <returns>True -  Serial Number is read from a file, False otherwise.</returns>
        public static bool ReadSerialNumberFromFile(string fullPath, ref string result)
        {
            string localResult = null;

            // An empty value counts as not found, which leaves the caller's result unchanged.
            if (MiriTor.Utilities.Parser.FindInDict(fullPath, "DYNO_SERIAL_NUMBER", false, ref localResult) && localResult != string.Empty)
            {
                result = localResult;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Function that writes the serial number to the serial configuration file
        /// </summary>
        /// <param name="strSerialNo">[IN] Dyno Serial Number that needs to be written to the file</param>
        /// <returns>True - On success Writing of serial number, False otherwise</returns>
        public static bool WriteSerialNumberToFile(string strSerialNo)
        {
            // The write fails when the file is not there; this method does not create the file.
            string fullPath = clsConfiguration.GetDynoSerialConfigPathName();

            if (!File.Exists(fullPath))
            {
                return false;
            }

            return MiriTor.Utilities.Parser.UpdateDictFile(
                fullPath, "DYNO_SERIAL_NUMBER", true, strSerialNo, true);
        

        }


        /// <summary>
        ///  Function to get the crc of the local configuratioon files that have been downloaded to
        ///  the local directory.
        /// </summary>
        /// <param name="strFiles">Any array of filenames for the configratoor to check.</param>
        /// <returns>Array of Configuration checksums</returns>
        public static long[] GetLocalConfigCRCs(string[] strFiles , ref string strErrMsg)
        {
            strErrMsg = "";
            long[] lgCheckSum = new long[strFiles.Length];
            string strTemp = "";
            clsCheckSum objCheckSum = new clsCheckSum();

            for (int nCount = 0; nCount < strFiles.Length; nCount++)
            {
                strTemp = clsConfiguration.GetTransferDirectory() + @"\" + strFiles[nCount];
                bool bValue = objCheckSum.PerformCheckSum(strTemp, ref lgCheckSum[nCount]);
                if (bValue == false)
                {
                    strErrMsg = "CRC failed on Input File Number " + nCount;
                    return lgCheckSum;
                }
            }
            return lgCheckSum;
        }
    }
}
