/*
 * Record for one digital channel: a name, default on-state and current condition, plus modified
 * and used flags. Sorting goes by nChannelNo. Initialize(i) marks the slot unused with index and
 * channel set to i, but leaves bCurrentCondition unchanged.
 */
using System;

namespace DynoConfigurator
{
    /// <summary>
    /// Summary description for sDigitalChannels.
    /// </summary>
    public class sDigitalChannels : IComparable
	{
        //member variables	
		public int nIndex;
		public int nChannelNo = -1;

		public string strDigitalName;

		public bool bDefaultOnState;
		public bool bCurrentCondition;
		public bool bModifiedFlag;
		public bool bUsed;
		
		//constructors
		public sDigitalChannels()
		{
		}

		public sDigitalChannels(int i)
		{
			Initialize(i);
		}

        public int CompareTo(Object obj)
        {
            // The cast throws for any other type, and a null argument throws when its field is
            // read.
            sDigitalChannels pData = (sDigitalChannels)obj;
            return (this.nChannelNo.CompareTo(pData.nChannelNo));
        }

		//member functions
		public void Initialize(int i)
		{
			bUsed = false;
			strDigitalName = "*UNUSED*";
			bDefaultOnState = false;
			nIndex = i;
			nChannelNo = i;
			bModifiedFlag = false;

		}
	}
}
