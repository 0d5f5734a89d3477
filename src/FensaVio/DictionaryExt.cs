/*
 * Compares two dictionaries by content: the same key count, every key present in both, and equal
 * values, with two null dictionaries counting as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaVio {
	public static class DictionaryExt {

		public static bool EqualsTo<Tkey,Tvalue>(this Dictionary<Tkey,Tvalue> dic1,Dictionary<Tkey,Tvalue> dic2) {
			if(dic1==null && dic2==null)
				return true;
			if(dic1==null || dic2==null)
				return false;
			if(dic1.Count!=dic2.Count)
				return false;
			foreach(var key in dic1.Keys) {
				Tvalue val2;
				if(!dic2.TryGetValue(key,out val2))
					return false;
				var val1=dic1[key];
				// A null value matches only a null value; otherwise the first dictionary's value
				// decides, through its own Equals.
				if(val1==null) {
					if(val2==null)
						continue;
					else
						return false;
				}
				else if(!val1.Equals(val2))
					return false;
			}
			return true;
		}
	}
}
