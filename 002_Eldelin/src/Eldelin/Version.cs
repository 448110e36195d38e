/*
 * Holds a version as a numeric value, a display string and a branch name. It converts to and from
 * newline-separated text and a JSON dictionary, and orders versions by branch and then by number.
 */
using System;
using Eldelin.JSONExtensions;

namespace Eldelin {
public class Version : IComparable<Version>
{
	public int MachineValue { get; private set; }
	public string Branch { get; private set; }
	public string DisplayValue { get; private set; }

	/// <summary>
	/// Both strings are trimmed, so a null displayvalue or branch throws here; Deserialize and
	/// FromJSON catch that and return null.
	/// </summary>
	public Version(int machinevalue, string displayvalue, string branch)
	{
		MachineValue = machinevalue;
		DisplayValue = displayvalue.Trim();
		Branch = branch.Trim();
	}

	public override string ToString()
	{
		return DisplayValue;
	}

	public static implicit operator string(Version o) {
		return o.DisplayValue;
	}

	/// <summary>
	/// Only the default '\n' separator gives text that Deserialize can read back, for example
	/// "42\n1.2\nmain".
	/// </summary>
	public string Serialize(char sep = '\n')
	{
		return MachineValue + "" + sep + DisplayValue + sep + Branch;
	}

	public static Version Deserialize(string str)
	{
		try
		{
			string[] split = str.Split('\n');

			// A missing field or non-numeric first line throws, and the catch turns that into a
			// warning and null.
			int machine_value = Convert.ToInt32(split[0]);
			return new Version(machine_value, split[1], split[2]);
		}
		catch(Exception e)
		{
			Debug.WriteWarning(e.ToString());
			return null;
		}
	}

	public static Version FromJSON(Base.JDictionary j) {
		try {
			var machine_value = j.GetInt("machine_value");
			var display_value = j.GetString("display_value");
			var branch = j.GetString("branch");
			return new Version(machine_value, display_value, branch);
		} catch (Exception e) {
			Debug.WriteWarning(e.ToString());
			return null;
		}
	}

	public Base.JDictionary ToJSON() {
		var d = new Base.JDictionary();
		d.Add("machine_value", MachineValue);
		d.Add("display_value", DisplayValue);
		d.Add("branch", Branch);
		return d;
	}

	/// <summary>
	/// Branches are compared first with string.CompareTo; MachineValue decides only within the same
	/// branch, so ("main",5) sorts before ("main",7).
	/// </summary>
	public int CompareTo(Version other)
	{
		int cmp = Branch.CompareTo(other.Branch);
		if (0 == cmp) {
			return MachineValue.CompareTo(other.MachineValue);
		}

		return cmp;
	}
}
} //namespace Eldelin
