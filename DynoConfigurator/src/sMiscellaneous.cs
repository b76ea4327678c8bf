/*
 * A named float setting with modified and used flags, sorted by nIndex. The parameterless
 * constructor and Initialize(i) produce the same state, with an empty name, a value of -1 and both
 * flags false, except that Initialize sets nIndex to i instead of 0.
 */
using System;

namespace DynoConfigurator
{
    /// <summary>
    /// Summary description for sMiscellaneous.
    /// </summary>
    public class sMiscellaneous: IComparable
	{
        //member variables

        public int nIndex;
		
        public string strName;
		public float fValue;
		public bool bModifiedFlag;
		public bool bUsed;
		
		//constructors
		public sMiscellaneous()
		{
			nIndex = 0;
			strName = "";
			fValue = -1;
			bModifiedFlag = false;
			bUsed = false;
		}

		public sMiscellaneous(int i)
		{
			Initialize(i);
		}

        //<< member functions
        public int CompareTo(Object obj)
        {
            // The cast throws for any type other than sMiscellaneous.
            sMiscellaneous pData = (sMiscellaneous)obj;
            return (this.nIndex.CompareTo(pData.nIndex));
        }

		public void Initialize(int i)
		{
			bUsed = false;
			nIndex = i;
			strName = "";
			fValue = -1;
			bModifiedFlag = false;
		}
	}

 

}
