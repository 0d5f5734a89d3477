using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin {
	/// <summary>
	/// A class to provide +- formatting.
	/// </summary>
	public class LanralinFormat {
		public LanralinFormat() {
			this.Format="";
		}
		public LanralinFormat(string fmt) {
			this.Format=fmt;
		}

		// FORMAT

		private string m_fmt;
		private string Format {
			get { return this.m_fmt; }
			set { this.Set(value); }
		}

		List<Tuple<string,string[]>> fmt_sections=new List<Tuple<string,string[]>>();
		/// <summary>
		/// Sections only ever accumulate here, so Set runs once per instance, from the constructor.
		/// </summary>
		private void Set(string fmt0) {
			m_fmt=fmt0;
			foreach(string sec0 in fmt0.Split(';')) {
				string cond=null;
				string sec=sec0.Trim();

				// optional condition, e.g. [>12]
				if(sec==(rx)@"^\[(.*?)\]") {
					cond=rx.D1.Trim();
					sec=rx.Post.Trim();
				}
				// multiple options
				var ss=sec.Split(new char[]{'|'});
				for(int i=0;i<ss.Length;i++) {
					var s0=ss[i].Trim();
					// A trailing backslash would escape nothing after Trim, so a space is put back
					// for it to keep.
					if(s0.EndsWith(@"\")) // escaped space is right preservation sign
						s0=s0+" ";
					ss[i]=s0;
				}
				this.fmt_sections.Add(Tuple.Create(cond,ss));
			}
			// Polishing +, (), - signs
			if(this.fmt_sections.Count==1) {
				var s=this.fmt_sections[0].Item2[0];
				
				if(s.StartsWith("+")) {
					var ss0=this.fmt_sections[0].Item2;
					var nn=new string[ss0.Length];
					var pp=new string[ss0.Length];
					for(int i=0;i<ss0.Length;i++)
						nn[i]=ss0[i].Replace("+","-");
					for(int i=0;i<ss0.Length;i++)
						pp[i]=ss0[i].Replace("+","");
					this.fmt_sections.Add(Tuple.Create((string)null,nn));
					this.fmt_sections.Add(Tuple.Create((string)null,pp));
				}
				// A trailing "-" means a signless positive section first and the original, minus
				// sign included, as the negative section.
				if(s.EndsWith("-")) {
					var ss0=this.fmt_sections[0].Item2;
					var pp=new string[ss0.Length];
					for(int i=0;i<pp.Length;i++)
						pp[i]=ss0[i].Replace("-",""); // remove the sign
					this.fmt_sections.Clear();
					this.fmt_sections.Add(Tuple.Create((string)null,pp));
					this.fmt_sections.Add(Tuple.Create((string)null,ss0));
				}
				if(s.StartsWith("(") && s.EndsWith(")")) {
					var ss0=this.fmt_sections[0].Item2;
					var pp=new string[ss0.Length];
					for(int i=0;i<pp.Length;i++)
						pp[i]=ss0[i].Replace("(","").Replace(")",""); // remove the signs
					this.fmt_sections.Clear();
					this.fmt_sections.Add(Tuple.Create((string)null,pp));
					this.fmt_sections.Add(Tuple.Create((string)null,ss0));
				}
			}
		}

		// APPLYING

		/// <summary>
		/// Convert the given double value to string using the given format.
		/// </summary>
		/// <param name="width">The preferred maximum width (normally 25 for a grid). </param>
		/// <param name="v">Number to format</param>
		/// <param name="fmt">The .NET format string</param>
		/// <returns>The formatted text, or null if it does not fit the width</returns>
		private string BasicFmt(int width,double v,string fmt) {
			try {
				string s=v.ToString(fmt);
				if(s.Length<=width)
					return s;
			}
			catch {
			}
			return null;
		}

		/// <summary>
		/// Each option is tried in order and the first that fits the width wins, e.g.
		/// "#,##0.00|#,##0" for -12345.67 gives "12,345.67" at width 9, then "12,346" at width 6.
		/// </summary>
		private string SubFmt(int width,double v,string[] fmt) {
			if(fmt.Length==0)
				return "*?*";

			// think of -12345.67 with several widths
			for(int i=0;i<fmt.Length;i++) {
				string s=BasicFmt(width,v,fmt[i]);
				if(s!=null)
					return s;
			}
			// go for the last resort option of trimming zeroes, e.g. ##,##0.0 -> ##,##*,.0
			string ft=fmt[fmt.Length-1];
			ft+=(rx)@"(^|[^\\])9"/"$1#"; // unescaped 9 placeholders become #
			// Using 0 length strategies (make some space by adding ,K,M or ,,,G, then drop
			//  '#'s
			for(int i=0;i<10;i++) {
				if(ft==(rx)@"(\.[#0]*)[#0]([GMK]?%?\)?-?)$")
					ft=rx.Pre+(rx.D1!="."?rx.D1:"")+rx.D2;
				else if(ft==(rx)@"([0#,])(%?\)?-?)$")
					ft=rx.Pre+rx.D1+",K"+rx.D2;
				else if(ft==(rx)@"([0#,]),K(%?\)?-?)$")
					ft=rx.Pre+rx.D1+",,M"+rx.D2;
				else if(ft==(rx)@"([0#,]),,M(%?\)?-?)$")
					ft=rx.Pre+rx.D1+",,,G"+rx.D2;
				else
					break;
				string s=BasicFmt(width,v,ft);
				if(s!=null)
					return s;
			}
			return "*?*";
		}
		/// <summary>
		/// With more than one section the value is passed as a magnitude, so the section text
		/// supplies any sign or parentheses.
		/// </summary>
		public string ApplyTo(int width,double v) {
			int se_count=this.fmt_sections.Count;
			double vSec=v;
			if(se_count!=1 && v<0)
				vSec=-v;

			// check the conditions first
			for(int se=0;se<se_count;se++) {
				string cond=this.fmt_sections[se].Item1;
				string[] fmt=this.fmt_sections[se].Item2;
				if(cond==null) {
					// sections = positive, negative, zero; the last one takes everything else
					// 2 sections = zero goes to the first one
					if(se==se_count-1
						|| (se_count==2 && v==0 && se==0)
						|| (v>0 && se==0)
						|| (v<0 && se==1)
						|| (v==0 && se==2)
						)
						return this.SubFmt(width,vSec,fmt);
				}
				else {
					if(this.TestCond(cond,v))
						return this.SubFmt(width,vSec,fmt);
				}
			}
			return "*<?>*";
		}
		public string ApplyTo(int width,object v) {
			if(v is double)
				return ApplyTo(width,(double)v);
			if(v is int)
				return ApplyTo(width,(double)(int)v);
			if(v is DateTime) {
				var dt=(DateTime)v;
				if(dt==DateTime.MinValue || dt==DateTime.MaxValue)
					return "";
			}
			// Non-numeric values go through composite formatting with the raw format text; min and
			// max dates print as empty.
			return string.Format("{0:"+m_fmt+"}",v);
		}
		/// <summary>
		/// Test "cond" on value "v".
		/// </summary>
		/// <example>
		/// TestCond(">12",134) = true
		/// </example>
		/// <param name="cond">The condition. Examples: ">12", "<>24"</param>
		/// <param name="v">The value to test.</param>
		private bool TestCond(string cond,double v) {
			// rx.D0 holds the operator and rx.Post the number, e.g. "<>24" gives "<>" and 24.
			if(!(cond==(rx)@"^[<>=]+"))
				return false;
			double num;
			if(!double.TryParse(rx.Post,out num))
				return false;
			switch(rx.D0) {
			case ">": return (v>num);
			case ">=":return (v>=num);
			case "<": return (v<num);
			case "<=":return (v<=num);
			case "=": return (v==num);
			case "<>":return (v!=num);
			default:	return false;
			}
		}

		/// <summary>
		/// The text is unscaled back to the stored value, e.g. with "#,##0,K" the input "12K" gives
		/// 12000, and with "0%" the input "50%" gives 0.5.
		/// </summary>
		public bool TryParse(string sval,out double f) {
			f=double.NaN;
			if(string.IsNullOrEmpty(sval))
				return false;
			// skip last optional percent sign
			if(sval==(rx)@"[GMK]?%?\)?$")
				sval=rx.Pre;
			// Parsing uses the current culture, not ilCulture.
			if(!double.TryParse(sval,out f))
				return false;
			if(this.fmt_sections.Count<1)
				return true;
			var ss=this.fmt_sections[0].Item2;
			if(ss.Length==0)
				return true;
			var posfmt=ss[0];
			if(string.IsNullOrEmpty(posfmt))
				return true;
			// Each trailing comma means a factor of 1000, so ",," multiplies by a million.
			if(posfmt==(rx)@"(,+)[GMK]?%?\)?-?$") {
				// trailing minus and % sign optional, and not used intenally; also "K" etc
				double multiplier=Math.Pow(1000.0,rx.D1.Length);
				f=f*multiplier;
			}
			if(posfmt==(rx)@"%\)?-?$") {
				f=f/100.0;
			}
			return true;
		}

		// PROPERTIES to condense the format into C# call

		/// <summary>
		/// The format used in .NET number formatting.
		/// The format is actually like [&lt;32;&gt;-32]#.00;(#.00);&quot; &quot;
		/// </summary>
		/// <returns>A simple string representation</returns>
		public override string ToString() {
			return this.Format;
		}

		private string GetSubSection(int index) {
			if(string.IsNullOrEmpty(this.Format))
				return null;
			if(index<0 || this.fmt_sections.Count<=index)
				return null;
			string[] arr=this.fmt_sections[index].Item2;
			if(arr.Length==0)
				return null;
			return arr[0];
		}
		private string GetPositiveSubSection() {
			return this.GetSubSection(0);
		}
		private string GetNegativeSubSection() {
			return this.GetSubSection(1);
		}

		/// <summary>
		/// How many decimal places to display (the 0 and # signs after the point)
		/// </summary>
		public int DecimalPlaces {
			get {
				string x=this.GetPositiveSubSection();
				if(string.IsNullOrEmpty(x))
					return 0;
				if(!(x==(rx)@"\.([0#]+)"))
					return 0;
				return rx.D1.Length;
			}
		}
		/// <summary>
		/// Does this number use thousands grouping (requires the presence of a ,)
		/// </summary>
		public bool GroupThousands {
			get {
				string x=this.GetPositiveSubSection();
				if(string.IsNullOrEmpty(x))
					return false;
				return x.Contains(",");
			}
		}
		/// <summary>
		/// Does this number show + prefix when > 0?
		/// </summary>
		public bool ShowPlus {
			get {
				string x=this.GetPositiveSubSection();
				if(string.IsNullOrEmpty(x))
					return false;
				return x==(rx)@"^[^#0]*\+";
			}
		}
		/// <summary>
		/// Does this number include a parenthesis surrounding a negative value (req. ;)
		/// </summary>
		public bool UseParenthesisForNegative {
			get {
				string x=this.GetNegativeSubSection();
				if(string.IsNullOrEmpty(x))
					return false;
				return x==(rx)@"^\(";
			}
		}
		public bool TruncateZeroes {
			get {
				string x=this.GetPositiveSubSection();
				if(string.IsNullOrEmpty(x))
					return false;
				return x==(rx)@"\.0*#";
			}
		}
		public bool IsPercent {
			get {
				string x=this.GetPositiveSubSection();
				if(string.IsNullOrEmpty(x))
					return false;
				return x.Contains('%');
			}
		}
		public int DivideBy {
			get {
				string x=this.GetPositiveSubSection();
				if(string.IsNullOrEmpty(x))
					return 1;
				// Only up to three scaling commas are recognized; four or more give 1.
				if(!(x==(rx)@"(,+)(\.|$)"))
					return 1;
				if(rx.D1.Length>3)
					return 1;
				return Convert.ToInt32(Math.Pow(1000,rx.D1.Length));
			}
		}
	}
}
