/*
 * Computes an XOR checksum of a whole file. It reads the file through a BinaryReader in 1024-byte
 * blocks and folds each 4-byte word, in the machine's byte order, into the caller's ref value. On
 * success it closes both reader and stream and returns true. Any exception also closes them and is
 * rethrown, so the method never returns false.
 */
using System;

using System.IO;

namespace DynoConfigurator
{
    internal class clsCheckSum
    {

        public bool PerformCheckSum(string strFileName,ref long nCheckSum)
        {
            FileStream fin = null;
            BinaryReader br = null;
            try
            {
                int nData = 0;
                long nSingleBlockSize = 1024;

                fin = new FileStream(strFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read );
                br = new BinaryReader(fin);

                long lLen = fin.Length;
                long nQuot = lLen / nSingleBlockSize;
                long nRem = lLen % nSingleBlockSize;

                byte[] buffer = new Byte[nSingleBlockSize];
                nCheckSum = 0;

                for(int nCount = 0; nCount < nQuot; nCount++ )
                {
                    br.Read(buffer, 0, (System.Int32)nSingleBlockSize);

                    for (int nCount2 = 0; nCount2 < nSingleBlockSize; nCount2 += 4)
                    {
                        nData = BitConverter.ToInt32(buffer, nCount2);
                        nCheckSum ^= nData;
                    }
                }

                // Handles a tail shorter than one block. For example, a 2050-byte file gives two
                // full blocks and nRem 2, so nRemBytes is 2 and nPad is 2, and one word is read
                // from bytes 0 to 3.
                if (nRem != 0)
                {
                    int nRemBytes = (int)(nRem % 4);
                    int nPad = 0;

                    br.Read(buffer, 0, (System.Int32)nRem);

                    // Fix the remaining bytes...
                    if (nRemBytes != 0)
                    {
                        nPad = 4 - nRemBytes;
                        // Zeroes the pad bytes, which still hold data from the previous block, so
                        // only the file's own tail bytes reach the last word.
                        Array.Clear(buffer,(System.Int32) nRem, nPad);
                    }

                    for (int nCount = 0; nCount < nRem + nPad ; nCount += 4)
                    {
                        nData = BitConverter.ToInt32(buffer, nCount);
                        nCheckSum ^= nData;
                    }
                }


                br.Close();
                fin.Close();
                return true;

            }
            catch (Exception e)
            {
                if (br !=null) br.Close();

                if (fin != null) fin.Close();

                throw e;
            }
        }

    }
}
