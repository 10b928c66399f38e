using System;
using System.Collections.Generic;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Props;

namespace QUADATO.Harness.StdProviders
{
	/// <summary>
	/// Maps a property string value to every part version that uses it, so a value can be checked
	/// for uniqueness across parts.
	/// </summary>
	public class PropertyValueCache
	{
		private Dictionary<string, List<GUIDVer>> _propDict;
		public void Init(Dictionary<GUIDVer, List<Property>> partPropDict)
		{
			_propDict = new Dictionary<string, List<GUIDVer>>();
			foreach (var item in partPropDict)
			{
				// Only parts with exactly one non-null property are indexed; parts with none or
				// several are skipped.
				if (item.Value != null && item.Value.Count == 1 && item.Value[0] != null)
				{
					var propValue = item.Value[0].ValueHolder.StrVal;
					// Null and empty values are never indexed, so they never block reuse.
					if (!String.IsNullOrEmpty(propValue))
					{
						List<GUIDVer> guidList;
						if(!_propDict.TryGetValue(propValue, out guidList))
						{
							guidList = new List<GUIDVer>();
							_propDict.Add(propValue, guidList);
						}
						var pairGuidVer = item.Key;
						guidList.Add(pairGuidVer);
					}
				}
			}
		}

		/// <summary>
		/// True when the value is unused or used only by versions of the same part GUID; any other
		/// GUID makes it false.
		/// </summary>
		public bool CanUseProperty(string propValue, GUIDVer guidVer)
		{
			List<GUIDVer> guidList;
			if (propValue != null && _propDict.TryGetValue(propValue, out guidList))
			{
				foreach (var item in guidList)
				{
					if (guidVer.GUID != item.GUID)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Removes the given variants and versions from the cached list before checking, so later
		/// calls see the reduced list.
		/// </summary>
		public bool CanUseSharedProperty(string propValue, List<GUIDVer> variantsAndVersionsGuidVer, GUIDVer savedPartGuidVer)
		{
			List<GUIDVer> guidList;
			if (propValue != null && _propDict.TryGetValue(propValue, out guidList))
			{
				foreach (var item in variantsAndVersionsGuidVer)
				{
					// This mutates the cache list itself, not a copy.
					guidList.Remove(item);
				}
				if (guidList.Count == 0)
				{
					return true;
				}
				if (guidList.TrueForAll(p => p.GUID == savedPartGuidVer.GUID))
				{
					return true;
				}
				return false;
			}
			return true;
		}
	}
}
