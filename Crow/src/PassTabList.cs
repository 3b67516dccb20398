/*
 * Tab model for the pass screen: pass type, index and locked flag.
 */
using UnityEngine;

public class PassTabList : CustomList<PassTabList.Data>
{
	public class Data
	{
        public Chart.PassType passType;
        public int idx;
        public bool isLock;
	}
}
