/*
 * Mechanical settings for one bed: a name, roll diameter and retarder tooth count, plus modified
 * and used flags. Records sort by nIndex. Initialize names indexes 0 and 1 "Bed 1" and "Bed 2",
 * gives any other index an empty name, and sets both numeric values to -1.
 */
using System;

namespace DynoConfigurator
{
    /// <summary>
    /// Summary description for sMechData.
    /// </summary>
    public class sMechData : IComparable
	{
        //member variables

        public int nIndex;

		public string strBedName;
		public float fRollDiameter;
		public float fRetarderNoOfTeeth;
		public bool bModifiedFlag;
		public bool bUsed;
		

		//constructors
		public sMechData()
		{
		}
		public sMechData(int i)
		{
			Initialize(i);
		}

        //<< member functions
        public int CompareTo(Object obj)
        {
            sMechData pData = (sMechData)obj;
            return (this.nIndex.CompareTo(pData.nIndex));
        }

		public void Initialize(int i)
		{
			bUsed = false;
			// Only indexes 0 and 1 get a bed name. Index 2 or a negative index ends up with "".
			switch (i) {
				case 0: strBedName = "Bed 1"; break;
				case 1: strBedName = "Bed 2"; break;
				default: strBedName = "";
					break;
			}
			nIndex = i;
			fRetarderNoOfTeeth = -1;
			fRollDiameter = -1;
			bModifiedFlag = false;
		}
	}
}
