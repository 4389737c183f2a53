using System;





namespace Turbine
{
	/// <summary>
	///Class VarHash extends System.Collections.Hashtable.
	///
	///VarHash provides a Hash over the variable contents of a TurbineMobile instance.  This enables an instance to get and set the variables via the conventional hash syntax.</summary>
	/// <example><code>
	///TurbineMobile tmobj = new TurbineMobile();
	///tmobj.set(“Template”,”file path to .csv template”);
	///tmobj.Vars[“var1”] = “…”; //Sets the variable “var1”
	///String msg = tmobj.Vars[“var1”]; // Returns the variable “var1”
	///</code></example>
	public class VarHash : System.Collections.Hashtable
	{
		/// <summary>
		///Property Target
		///
		///Instance variable that identifies the TurbineMobile object for which this
		///Hash is provided.  <b>This property defaults to null until a value is assigned!</b>
		///Attempts to use this property before a value is assigned may cause an error.
		///</summary>
		public TurbineMobile target;
		/// <summary>
		///Operator this[]
		///
		///This indexed property sets and returns the variables in the GUI page
		///corresponding to the template that was passed to set (“Template”).
		///</summary>
		/// <param name="key"> The name of the GUI variable (form name) to set or return.</param>
		/// <returns>String that contains the value of the GUI variable specified by key.</returns>
		public override object this[object key]
		{
			get
			{

				// Nothing is stored in the base Hashtable; every read goes to target, so target
				// must be assigned first and key must be non-null, or the call throws.
				return target.getVar(key.ToString());
			}
			set
			{
				// The value is turned into text with ToString before it is passed on, so a null
				// value throws here.
				target.set_Var(key.ToString(), value.ToString());
			}
		}
	}


	/// <summary>
	/// The numbers 0 and 1 are fixed values, so keep them as they are when adding members.
	/// </summary>
	public enum TurbineCodePage : int
	{
		tmCodePageANSI = 0,
		tmCodePageShiftJIS = 1
	}
}
