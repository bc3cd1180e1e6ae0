/*
 * Holds four strings set once by the constructor, which stores the os argument in p, and exposes
 * them only through get-only properties with upper-case names.
 */
using System;
using UnityEngine;

namespace GALDAVIA.Sdk.Unity.DataAnalyst
{
	[Serializable]
	public class SingularCustomConfig
	{
		[SerializeField]
		String p;
		[SerializeField]
		String andi;
		[SerializeField]
		String aifa;
		[SerializeField]
		String asid;

		public String P { get { return p; } }
		public String ANDI { get { return andi; } }
		public String AIFA { get { return aifa; } }
		public String ASID { get { return asid; } }

		public SingularCustomConfig(string os, string andi, string aifa, string asid)
		{
			this.p = os;
			this.andi = andi;
			this.aifa = aifa;
			this.asid = asid;
		}
	}
}
