/*
 * Parses a configuration line "NAME,KEY=VALUE,FLAG,..." into FirstParameter plus two parallel
 * lists, Commands and Values, where one index holds one key/value pair and keys may repeat. Most
 * lookups act on the first matching key. A shared cursor, LastIndex, lets
 * TryGetFirstValue/TryGetNextValue walk repeated keys. It also lets the Find*VariableValue methods
 * walk quoted values so that SetActualVariableValue can replace the current one. Many lookups
 * reset this cursor to 0, so calling one between steps restarts a walk. The rest reads and writes
 * offset, rotation and shape keys as invariant-culture numbers, and GetAsString writes the pairs
 * back as a line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;
public class MachineConfiguration : IDisposable
{
	/// <summary>
	/// Search cursor: -1 until a search sets it. After a hit it points just past the hit
	/// (GetValueWithLastIndex) or at it (Find*VariableValue), and after a miss it equals the list
	/// count.
	/// </summary>
	private int LastIndex;
	public string FirstParameter;
	public List<string> Commands;
	public List<string> Values;
	[return: MarshalAs(UnmanagedType.U1)]
	private bool GetValueWithLastIndex(string command, ref string value)
	{
		// Searches from the cursor, not from 0, and a miss parks the cursor at the end so further
		// TryGetNextValue calls keep failing. While the cursor is still -1 from construction,
		// List.IndexOf throws ArgumentOutOfRangeException, so callers set it first.
		int index = this.Commands.IndexOf(command, this.LastIndex);
		if (index >= 0)
		{
			this.LastIndex = index + 1;
			value = this.Values[index];
			return true;
		}
		else
		{
			this.LastIndex = this.Commands.Count;
			value = "";
			return false;
		}
	}
	public MachineConfiguration()
	{
		this.Commands = new List<string>();
		this.Values = new List<string>();
		this.FirstParameter = "";
		this.LastIndex = -1;
	}
	private void DisposeMembers()
	{
		if (this.Values is IDisposable)
		{
			(this.Values as IDisposable).Dispose();
		}
		if (this.Commands is IDisposable)
		{
			(this.Commands as IDisposable).Dispose();
		}
	}
	public void Create(string line)
	{
		// Each comma field after the first becomes one pair, appended after any existing pairs. An
		// empty field, for example from a trailing comma, adds an empty key, which GetAsString
		// later skips.
		string[] fields = line.Split(new char[]
		{
			','
		});
		if (fields.Length > 0)
		{
			char[] separator = new char[]
			{
				'='
			};
			this.FirstParameter = fields[0].Trim();
			int field = 1;
			if (1 < fields.Length)
			{
				do
				{
					string[] pair = fields[field].Trim().Split(separator);
					int count = pair.Length;
					if (count == 1)
					{
						string key = pair[0].Trim();
						string value = "";
						this.Commands.Add(key);
						this.Values.Add(value);
					}
					else
					{
						if (count == 2)
						{
							string value = pair[1].Trim();
							string key = pair[0].Trim();
							this.Commands.Add(key);
							this.Values.Add(value);
						}
						else
						{
							if (count > 2)
							{
								// With more than one '=', the key is the first part and the value
								// is the rest joined with the '=' removed: "A=b=c" gives key "A"
								// and value "bc".
								string value = pair[1].Trim();
								int part = 2;
								if (2 < pair.Length)
								{
									do
									{
										value = value + pair[part].Trim();
										part++;
									}
									while (part < pair.Length);
								}
								string key = pair[0].Trim();
								this.Commands.Add(key);
								this.Values.Add(value);
							}
						}
					}
					field++;
				}
				while (field < fields.Length);
			}
		}
	}
	public void Add(string command, string value)
	{
		this.Commands.Add(command);
		this.Values.Add(value);
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool TryGetValue(string command, ref string value, string default_val)
	{
		// default_val replaces only an existing key's empty value: a bare "FLAG" with default "1"
		// yields "1", while a missing key returns false with value "".
		this.LastIndex = 0;
		bool result = this.GetValueWithLastIndex(command, ref value);
		if (value == "" && result)
		{
			value = default_val;
		}
		return result;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool TryGetValue(string command, ref string value)
	{
		this.LastIndex = 0;
		return this.GetValueWithLastIndex(command, ref value);
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool ContainsKey(string command)
	{
		return this.Commands.IndexOf(command) >= 0;
	}
	public void Remove(string command)
	{
		// Removes only the first pair with this key; later copies of a repeated key stay.
		int index = this.Commands.IndexOf(command);
		if (index >= 0)
		{
			this.Commands.RemoveAt(index);
			this.Values.RemoveAt(index);
		}
	}
	public void RemoveIfNotVariable(string command)
	{
		int index = this.Commands.IndexOf(command);
		if (index >= 0)
		{
			// A value holding a double quote counts as a variable and is kept.
			if (this.Values[index].IndexOf("\"") == -1)
			{
				this.Commands.RemoveAt(index);
				this.Values.RemoveAt(index);
			}
		}
	}
	/// <summary>
	/// OFSX, OFSY, OFSZ, ROTX, ROTY and ROTZ go, each unless it is a variable.
	/// </summary>
	public void RemoveOffsetsAndRotationsIfNotVariable()
	{
		this.RemoveIfNotVariable("OFSX");
		this.RemoveIfNotVariable("OFSY");
		this.RemoveIfNotVariable("OFSZ");
		this.RemoveIfNotVariable("ROTX");
		this.RemoveIfNotVariable("ROTY");
		this.RemoveIfNotVariable("ROTZ");
	}
	public void SetValue(string command, string value)
	{
		int index = this.Commands.IndexOf(command);
		if (index >= 0)
		{
			this.Values[index] = value;
		}
	}
	public string GetValue(string command)
	{
		int index = this.Commands.IndexOf(command);
		string result;
		if (index >= 0)
		{
			result = this.Values[index];
		}
		else
		{
			result = "";
		}
		return result;
	}
	public void AddOrSetValue(string command)
	{
		this.AddOrSetValue(command, "");
	}
	public void AddOrSetValue(string command, string value)
	{
		// Updates the first pair with this key or appends a new one, so it never adds a duplicate
		// key.
		if (this.Commands.IndexOf(command) >= 0)
		{
			int index = this.Commands.IndexOf(command);
			if (index >= 0)
			{
				this.Values[index] = value;
			}
		}
		else
		{
			this.Commands.Add(command);
			this.Values.Add(value);
		}
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool TryGetDoubleValue(string command, ref double value)
	{
		string str = "";
		this.LastIndex = 0;
		bool result;
		if (this.GetValueWithLastIndex(command, ref str))
		{
			value = Convert.ToDouble(str, NumberFormatInfo.InvariantInfo);
			result = true;
		}
		else
		{
			result = false;
		}
		return result;
	}
	public double TryGetDoubleValue(string command)
	{
		string str = "";
		this.LastIndex = 0;
		double result;
		if (this.GetValueWithLastIndex(command, ref str))
		{
			// A quoted variable reads as 0.0, the same as a missing key or a literal zero, so the
			// result alone can't tell these apart.
			if (str.IndexOf("\"") == -1)
			{
				result = Convert.ToDouble(str, NumberFormatInfo.InvariantInfo);
			}
			else
			{
				result = 0.0;
			}
		}
		else
		{
			result = 0.0;
		}
		return result;
	}
	public int TryGetIntValue(string command)
	{
		string str = "";
		this.LastIndex = 0;
		int result;
		if (this.GetValueWithLastIndex(command, ref str))
		{
			// Throws for non-integers such as "1.5" or an empty value; a missing key gives 0.
			result = Convert.ToInt32(str, NumberFormatInfo.InvariantInfo);
		}
		else
		{
			result = 0;
		}
		return result;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool TryGetFirstValue(string command, ref string value)
	{
		this.LastIndex = 0;
		return this.GetValueWithLastIndex(command, ref value);
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool TryGetNextValue(string command, ref string value)
	{
		// Continues from the cursor left by TryGetFirstValue or a previous call and returns the
		// next pair with this key.
		return this.GetValueWithLastIndex(command, ref value);
	}
	public string SecondParameter()
	{
		string result;
		if (this.Commands.Count > 0)
		{
			// This is the first key, which after Create is the second comma field: "HEAD,STOCK"
			// gives "STOCK".
			result = this.Commands[0];
		}
		else
		{
			result = "";
		}
		return result;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetAdditionalRotations(ref double rotx, ref double roty, ref double rotz)
	{
		bool flag = false;
		string value = null;
		// Each output is written only when its key exists, so absent axes keep the caller's value,
		// and the result is true if any found value is nonzero. The cursor is reset before each
		// key because a miss leaves it at the end.
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("ADD_ROT_X", ref value))
		{
			rotx = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag = (rotx != 0.0);
		}
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("ADD_ROT_Y", ref value))
		{
			roty = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag |= (roty != 0.0);
		}
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("ADD_ROT_Z", ref value))
		{
			rotz = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag |= (rotz != 0.0);
		}
		return flag;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetNoRotOffsets(ref double ofsx, ref double ofsy, ref double ofsz)
	{
		bool flag = false;
		string value = null;
		// Same pattern as GetAdditionalRotations, for the NO_ROT_OFS keys.
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("NO_ROT_OFSX", ref value))
		{
			ofsx = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag = (ofsx != 0.0);
		}
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("NO_ROT_OFSY", ref value))
		{
			ofsy = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag |= (ofsy != 0.0);
		}
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("NO_ROT_OFSZ", ref value))
		{
			ofsz = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag |= (ofsz != 0.0);
		}
		return flag;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetFixedRotations(ref double rotx, ref double roty, ref double rotz)
	{
		bool flag = false;
		string value = null;
		// Same pattern as GetAdditionalRotations, for the FIX_ROT keys.
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("FIX_ROTX", ref value))
		{
			rotx = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag = (rotx != 0.0);
		}
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("FIX_ROTY", ref value))
		{
			roty = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag |= (roty != 0.0);
		}
		this.LastIndex = 0;
		if (this.GetValueWithLastIndex("FIX_ROTZ", ref value))
		{
			rotz = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			flag |= (rotz != 0.0);
		}
		return flag;
	}
	/// <summary>
	/// Reads the OFSX+/OFSY+/OFSZ+ offsets when plus is set and the plain OFSX/OFSY/OFSZ ones when
	/// plain is set, adding both. As for the rotations, a value is assigned only when one of its keys
	/// exists, and the result is true if any value is nonzero.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetOffsetValues(ref double ofsx, ref double ofsy, ref double ofsz, [MarshalAs(UnmanagedType.U1)] bool plus, [MarshalAs(UnmanagedType.U1)] bool plain)
	{
		bool flag = this.GetOffsetValue("X", ref ofsx, plus, plain);
		flag |= this.GetOffsetValue("Y", ref ofsy, plus, plain);
		flag |= this.GetOffsetValue("Z", ref ofsz, plus, plain);
		return flag;
	}
	private bool GetOffsetValue(string axis, ref double value, bool plus, bool plain)
	{
		bool found = false;
		// Plus and plain values are summed, and the output is written when either key exists even
		// if the sum is 0: OFSX+=5 with OFSX=-5 stores 0 and returns false. A quoted value adds 0.
		double sum = 0.0;
		if (plus && this.ContainsKey("OFS" + axis + "+"))
		{
			sum += this.TryGetDoubleValue("OFS" + axis + "+");
			found = true;
		}
		if (plain && this.ContainsKey("OFS" + axis))
		{
			sum += this.TryGetDoubleValue("OFS" + axis);
			found = true;
		}
		if (found)
		{
			value = sum;
		}
		return sum != 0.0;
	}
	/// <summary>
	/// Turns the axis vectors (VECTORX/Y/Z, the unit axes when missing) by the additional plus the
	/// fixed rotations, about X, then Y, then Z, as RotateSolidUsingAddAndFixRotations turns the
	/// solid, and stores them for AddAxisFromString. Without rotations nothing is written.
	/// </summary>
	public unsafe void CalculateVectorsFromRotations()
	{
		double* r = stackalloc double[6];
		if (!this.GetAddAndFixRotations(r))
		{
			return;
		}
		double* v = stackalloc double[3];
		string s = "";
		for (int i = 0; i < 3; i++)
		{
			string key = "VECTOR" + "XYZ"[i];
			// Defaults to the unit axis, such as (1,0,0) for VECTORX. SplitVectorValues leaves it
			// unchanged unless the value has exactly three parts.
			v[0] = v[1] = v[2] = 0.0;
			v[i] = 1.0;
			if (this.TryGetValue(key, ref s))
			{
				this.SplitVectorValues(s, ref v[0], ref v[1], ref v[2]);
			}
			MachineConfiguration.RotateVector(v, r);
			// Written back as "x/y/z" in invariant culture, the form SplitVectorValues reads.
			this.AddOrSetValue(key, Convert.ToString(v[0], NumberFormatInfo.InvariantInfo) + "/" + Convert.ToString(v[1], NumberFormatInfo.InvariantInfo) + "/" + Convert.ToString(v[2], NumberFormatInfo.InvariantInfo));
		}
	}
	/// <summary>
	/// Turns the plain offsets (OFSX/Y/Z) as CalculateVectorsFromRotations turns the vectors. A
	/// device's resolved offset then goes along the device's own axes, as a literal one in the
	/// library went before the copy was turned.
	/// </summary>
	public unsafe void TurnOffsetsUsingAddAndFixRotations()
	{
		double* r = stackalloc double[6];
		double* v = stackalloc double[3];
		v[0] = v[1] = v[2] = 0.0;
		// Reads only the plain OFSX/Y/Z keys (plus false, plain true). Nothing happens when all
		// rotations are zero or every offset axis sums to zero.
		if (!this.GetAddAndFixRotations(r) || !this.GetOffsetValues(ref v[0], ref v[1], ref v[2], false, true))
		{
			return;
		}
		MachineConfiguration.RotateVector(v, r);
		// All three keys are written, which adds any that were absent.
		for (int i = 0; i < 3; i++)
		{
			this.AddOrSetValue("OFS" + "XYZ"[i], Convert.ToString(v[i], NumberFormatInfo.InvariantInfo));
		}
	}
	/// <summary>
	/// Turns v by r[0], r[1] and r[2] degrees about X, then Y, then Z.
	/// </summary>
	private static unsafe void RotateVector(double* v, double* r)
	{
		double* a = stackalloc double[3];
		// Each pass turns v in place about one unit axis, so later turns act on the already-turned
		// vector and the X, Y, Z order matters.
		for (int k = 0; k < 3; k++)
		{
			a[0] = a[1] = a[2] = 0.0;
			a[k] = 1.0;
			CommonFunctions.RotateVectorAroundAxis(v, a, r[k]);
		}
	}
	public unsafe void RotateSolidUsingAddAndFixRotations(_prim* prim)
	{
		double* r = stackalloc double[6];
		// Only r[0..2], the summed angles, are passed on; with no rotation the solid is left
		// alone.
		if (this.GetAddAndFixRotations(r))
		{
			CommonFunctions.RotateSolid(prim, r[0], r[1], r[2]);
		}
	}
	/// <summary>
	/// r[0..2] = ADD_ROT + FIX_ROT per axis (r needs room for six values); true if any is nonzero.
	/// </summary>
	private unsafe bool GetAddAndFixRotations(double* r)
	{
		// Zeroed first so that absent keys contribute 0. r[3..5] hold the fixed rotations until
		// they are added in: ADD_ROT_Z=30 with FIX_ROTZ=60 gives r[2]=90.
		for (int i = 0; i < 6; i++)
		{
			r[i] = 0.0;
		}
		this.GetAdditionalRotations(ref r[0], ref r[1], ref r[2]);
		this.GetFixedRotations(ref r[3], ref r[4], ref r[5]);
		r[0] += r[3];
		r[1] += r[4];
		r[2] += r[5];
		return r[0] != 0.0 || r[1] != 0.0 || r[2] != 0.0;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool SplitVectorValues(string data, ref double x, ref double y, ref double z)
	{
		char[] separator = new char[]
		{
			'/'
		};
		// "1/0/-1" gives x=1, y=0, z=-1. Any other part count returns false and leaves x, y and z
		// untouched.
		string[] array = data.Split(separator);
		bool result;
		if (array.Length == 3)
		{
			x = Convert.ToDouble(array[0], NumberFormatInfo.InvariantInfo);
			y = Convert.ToDouble(array[1], NumberFormatInfo.InvariantInfo);
			z = Convert.ToDouble(array[2], NumberFormatInfo.InvariantInfo);
			result = true;
		}
		else
		{
			result = false;
		}
		return result;
	}
	public void SetAsModel()
	{
		// BOX and CYL are kept mutually exclusive: setting one removes the other, and a model has
		// neither.
		this.Remove("BOX");
		this.Remove("CYL");
	}
	public void SetAsCylinder(string data)
	{
		this.Remove("BOX");
		this.AddOrSetValue("CYL", data);
	}
	public void SetAsBox(string data)
	{
		this.Remove("CYL");
		this.AddOrSetValue("BOX", data);
	}
	public void SetModelOffsetAndRotation(string offset, string rotation)
	{
		if (offset != "")
		{
			// Pulls three successive pieces from offset into X, Y and Z through
			// ExtractStringFromOptions, which takes the string by ref. An empty offset or rotation
			// leaves its keys untouched.
			this.AddOrSetValue("MODEL_OFSX", CommonFunctions.ExtractStringFromOptions(ref offset));
			this.AddOrSetValue("MODEL_OFSY", CommonFunctions.ExtractStringFromOptions(ref offset));
			this.AddOrSetValue("MODEL_OFSZ", CommonFunctions.ExtractStringFromOptions(ref offset));
		}
		if (rotation != "")
		{
			this.AddOrSetValue("MODEL_ROTX", CommonFunctions.ExtractStringFromOptions(ref rotation));
			this.AddOrSetValue("MODEL_ROTY", CommonFunctions.ExtractStringFromOptions(ref rotation));
			this.AddOrSetValue("MODEL_ROTZ", CommonFunctions.ExtractStringFromOptions(ref rotation));
		}
	}
	public void SetOffset(double px, double py, double pz)
	{
		// These overloads set the plus offsets (OFSX+ and so on), which GetOffsetValues reads when
		// plus is true.
		this.AddOrSetValue("OFSX+", Convert.ToString(px, NumberFormatInfo.InvariantInfo));
		this.AddOrSetValue("OFSY+", Convert.ToString(py, NumberFormatInfo.InvariantInfo));
		this.AddOrSetValue("OFSZ+", Convert.ToString(pz, NumberFormatInfo.InvariantInfo));
	}
	public void SetOffset(string px, string py, string pz)
	{
		this.AddOrSetValue("OFSX+", px);
		this.AddOrSetValue("OFSY+", py);
		this.AddOrSetValue("OFSZ+", pz);
	}
	public void SetOffset(string data)
	{
		this.AddOrSetValue("OFSX+", CommonFunctions.ExtractStringFromOptions(ref data));
		this.AddOrSetValue("OFSY+", CommonFunctions.ExtractStringFromOptions(ref data));
		this.AddOrSetValue("OFSZ+", CommonFunctions.ExtractStringFromOptions(ref data));
	}
	public void SetNoRotOffset(double px, double py, double pz)
	{
		this.AddOrSetValue("NO_ROT_OFSX", Convert.ToString(px, NumberFormatInfo.InvariantInfo));
		this.AddOrSetValue("NO_ROT_OFSY", Convert.ToString(py, NumberFormatInfo.InvariantInfo));
		this.AddOrSetValue("NO_ROT_OFSZ", Convert.ToString(pz, NumberFormatInfo.InvariantInfo));
	}
	public void SetNoRotOffset(string data)
	{
		this.AddOrSetValue("NO_ROT_OFSX", CommonFunctions.ExtractStringFromOptions(ref data));
		this.AddOrSetValue("NO_ROT_OFSY", CommonFunctions.ExtractStringFromOptions(ref data));
		this.AddOrSetValue("NO_ROT_OFSZ", CommonFunctions.ExtractStringFromOptions(ref data));
	}
	public void SetAdditionalRotation(string rx, string ry, string rz)
	{
		this.AddOrSetValue("ADD_ROT_X", rx);
		this.AddOrSetValue("ADD_ROT_Y", ry);
		this.AddOrSetValue("ADD_ROT_Z", rz);
	}
	public void SetAdditionalRotation(string data)
	{
		this.AddOrSetValue("ADD_ROT_X", CommonFunctions.ExtractStringFromOptions(ref data));
		this.AddOrSetValue("ADD_ROT_Y", CommonFunctions.ExtractStringFromOptions(ref data));
		this.AddOrSetValue("ADD_ROT_Z", CommonFunctions.ExtractStringFromOptions(ref data));
	}
	public void SetSizes(string dx, string dy, string dz)
	{
		this.AddOrSetValue("PLC_SX", dx);
		this.AddOrSetValue("PLC_SY", dy);
		this.AddOrSetValue("PLC_SZ", dz);
	}
	public void ClearOffset()
	{
		this.Remove("OFSX+");
		this.Remove("OFSY+");
		this.Remove("OFSZ+");
	}
	public void ClearNoRotOffset()
	{
		this.Remove("NO_ROT_OFSX");
		this.Remove("NO_ROT_OFSY");
		this.Remove("NO_ROT_OFSZ");
	}
	public void ClearAdditionalRotation()
	{
		this.Remove("ADD_ROT_X");
		this.Remove("ADD_ROT_Y");
		this.Remove("ADD_ROT_Z");
	}
	public void AddOffsets(MachineConfiguration cfg)
	{
		string value = "";
		// Adds cfg's plus offsets onto this configuration's, axis by axis, treating a missing own
		// value as 0: own OFSX+=2 and cfg OFSX+=3 store "5". Only axes present in cfg change, and
		// cfg's cursor is reset as a side effect.
		cfg.LastIndex = 0;
		if (cfg.GetValueWithLastIndex("OFSX+", ref value))
		{
			double offset = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			this.AddOrSetValue("OFSX+", Convert.ToString(this.TryGetDoubleValue("OFSX+") + offset, NumberFormatInfo.InvariantInfo));
		}
		value = "";
		cfg.LastIndex = 0;
		if (cfg.GetValueWithLastIndex("OFSY+", ref value))
		{
			double offset = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			this.AddOrSetValue("OFSY+", Convert.ToString(this.TryGetDoubleValue("OFSY+") + offset, NumberFormatInfo.InvariantInfo));
		}
		value = "";
		cfg.LastIndex = 0;
		if (cfg.GetValueWithLastIndex("OFSZ+", ref value))
		{
			double offset = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
			this.AddOrSetValue("OFSZ+", Convert.ToString(this.TryGetDoubleValue("OFSZ+") + offset, NumberFormatInfo.InvariantInfo));
		}
	}
	public bool IsEmpty
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this.Commands.Count == 0;
		}
	}
	public int Count
	{
		get
		{
			return this.Commands.Count;
		}
	}
	public string GetAsString()
	{
		// Rebuilds a line in Create's format: bare keys for empty values and empty keys dropped,
		// as in "HEAD,STOCK,OFSX+=5". A value that had extra '=' signs comes back without them.
		string text = this.FirstParameter;
		int index = 0;
		if (0 < this.Commands.Count)
		{
			do
			{
				if (this.Commands[index] != "")
				{
					text = string.Concat(text, "," + this.Commands[index]);
					if (this.Values[index] != "")
					{
						text = string.Concat(text, "=" + this.Values[index]);
					}
				}
				index++;
			}
			while (index < this.Commands.Count);
		}
		return text;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool FindFirstVariableValue(ref string var_name)
	{
		// Leaves LastIndex on the match, so SetActualVariableValue replaces that value.
		// FindNextVariableValue then steps past it itself.
		this.LastIndex = 0;
		// A value counts as a variable when it contains a double quote.
		while (this.LastIndex < this.Values.Count)
		{
			if (this.Values[this.LastIndex].IndexOf("\"") >= 0)
			{
				var_name = this.Values[this.LastIndex];
				return true;
			}
			this.LastIndex++;
		}
		var_name = "";
		return false;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool FindNextVariableValue(ref string var_name)
	{
		// Steps past the current hit before scanning, whether or not its value was replaced.
		this.LastIndex++;
		while (this.LastIndex < this.Values.Count)
		{
			if (this.Values[this.LastIndex].IndexOf("\"") >= 0)
			{
				var_name = this.Values[this.LastIndex];
				return true;
			}
			this.LastIndex++;
		}
		var_name = "";
		return false;
	}
	public void SetActualVariableValue(string new_value)
	{
		// Writes at the cursor left by the last Find*VariableValue. After a failed search the
		// cursor equals Values.Count, so nothing is written.
		if (this.LastIndex >= 0)
		{
			if (this.LastIndex < this.Values.Count)
			{
				this.Values[this.LastIndex] = new_value;
			}
		}
	}
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			this.DisposeMembers();
		}
	}
	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
}
