/*
 * Calibration record for one channel: a name, voltage and result readings, a zero-voltage point, a
 * high point, and modified and used flags. CompareTo orders records by nChannelNo. The
 * parameterless constructor leaves nChannelNo at -1, and Initialize(i) resets a record to an
 * unused, unmodified state with index and channel both set to i.
 */
using System;

namespace DynoConfigurator
{
    /// <summary>
    /// Summary description for sCalibration.
    /// </summary>
    public class sCalibration: IComparable
    {
        //member variables

        public int nIndex;
        public int nChannelNo = -1;
        public string strChannelName;
        public float fVolts;
        public float fResult;
        public float fVoltageAtZero;
        public float fHighVolts;
        public float fHighValue;
        public bool bModifiedFlag;
        public bool bUsed;

        //constructors

        public sCalibration()
        {
        }
        public sCalibration(int i)
        {
            Initialize(i);
        }

        public int CompareTo(Object obj)
        {
            // Comparing with an object of another type throws InvalidCastException, and comparing
            // with null throws when nChannelNo is read.
            sCalibration pData = (sCalibration)obj;
            return (this.nChannelNo.CompareTo(pData.nChannelNo));
        }


        //member functions

        public void Initialize(int i)
		{
			bUsed = false;
			// "*UNUSED*" is the name placed in every freshly initialized slot.
			strChannelName = "*UNUSED*";
			fVoltageAtZero = 0;
			fHighVolts = 0;
			fHighValue = 0;
			fResult = 0;
			fVolts = 0;
			nIndex = i;
            nChannelNo = i;
			bModifiedFlag = false;
		}
    }
}
