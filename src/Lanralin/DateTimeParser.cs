/*
 * Turns strings, doubles and DateTime values into DateTime, parsing strings against a fixed list
 * of exact formats under a he-IL culture adjusted at type initialization; null or unconvertible
 * input becomes DateTime.MinValue.
 */
using System;
using System.Globalization;

namespace Lanralin {
	public static class DateTimeParser {
		// Israel culture with 2 digits patch
		static DateTimeParser() {
			ilCulture=CultureInfo.CreateSpecificCulture("he-IL");
			// Two-digit years fall in 1970–2069, so "01/02/69" parses to 2069 and "01/02/70" to
			// 1970.
			if(ilCulture!=null && ilCulture.Calendar!=null)
				ilCulture.Calendar.TwoDigitYearMax=2069;
			if(ilCulture!=null && ilCulture.DateTimeFormat!=null)
				ilCulture.DateTimeFormat.DateSeparator="/";
		}

		// Hebrew culture
		public static readonly CultureInfo ilCulture;

		// supported date/time formats
		public static readonly string[] dateTimeFormatStrings=new string[]{
				"HH:mm:ss",
				"HH:mm",
				"dd-MM-yyyy", "dd-MM-yy", "d-M-yyyy", "d-M-yy",
				"dd.MM.yy","d.M.yy","d.M.yyyy","dd.MM.yyyy",
				"dd/MM/yy","dd/MM/yyyy", "d/M/yyyy", "d/M/yy",
				"dd/MM/yyyy HH:mm:ss","dd/MM/yy HH:mm:ss",
				"HH:mm dd.MM.yy",
				"dd-MM-yy HH:mm:ss","dd-MM-yyyy HH:mm:ss",
			};

		public static bool TryParseExact(string s,out DateTime dt) {
			return DateTime.TryParseExact(s,dateTimeFormatStrings,ilCulture,DateTimeStyles.None,
				out dt);
		}

		public static DateTime ToDateTime(object o) {
			if(o==null)
				return DateTime.MinValue;
			if(o is DateTime)
				return (DateTime)o;
			DateTime dt;
			if(o is string && TryParseExact((string)o,out dt))
				return dt;
			// Doubles are taken as OLE Automation day counts, with the fraction giving the time of
			// day.
			if(o is double)
				return DateTime.FromOADate((double)o);
			return DateTime.MinValue;
		}
		}
	}
