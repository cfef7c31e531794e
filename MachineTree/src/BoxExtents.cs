/*
 * An axis-aligned 3D box with its centre. Set and Union take a six-double array ordered XMin,
 * XMax, YMin, YMax, ZMin, ZMax. Set copies a box and recomputes the centre. Union only widens the
 * bounds, so CalculateCenter must follow it to keep Xc/Yc/Zc current.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;

public struct BoxExtents
{
	public double XMin;
	public double YMin;
	public double ZMin;
	public double XMax;
	public double YMax;
	public double ZMax;
	public double Xc;
	public double Yc;
	public double Zc;
	public void Clear()
	{
		this.Zc = 0.0;
		this.Yc = 0.0;
		this.Xc = 0.0;
		this.ZMax = 0.0;
		this.YMax = 0.0;
		this.XMax = 0.0;
		this.ZMin = 0.0;
		this.YMin = 0.0;
		this.XMin = 0.0;
	}
	public unsafe void Set(double* bb)
	{
		this.XMin = *bb;
		this.XMax = bb[1];
		this.YMin = bb[2];
		this.YMax = bb[3];
		this.ZMin = bb[4];
		this.ZMax = bb[5];
		this.CalculateCenter();
	}
	public void CalculateCenter()
	{
		this.Xc = (this.XMax + this.XMin) * 0.5;
		this.Yc = (this.YMax + this.YMin) * 0.5;
		this.Zc = (this.ZMax + this.ZMin) * 0.5;
	}
	/// <summary>
	/// Each bound moves only outward: XMin 0 with bb[0] = -2 becomes -2, while bb[0] = 1 leaves it
	/// at 0.
	/// </summary>
	public unsafe void Union(double* bb)
	{
		if (*bb < this.XMin)
		{
			this.XMin = *bb;
		}
		if (bb[1] > this.XMax)
		{
			this.XMax = bb[1];
		}
		if (bb[2] < this.YMin)
		{
			this.YMin = bb[2];
		}
		if (bb[3] > this.YMax)
		{
			this.YMax = bb[3];
		}
		if (bb[4] < this.ZMin)
		{
			this.ZMin = bb[4];
		}
		if (bb[5] > this.ZMax)
		{
			this.ZMax = bb[5];
		}
	}
}
