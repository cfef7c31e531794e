/// <summary> 
/// A point in 3D space with double coordinates. 
/// </summary> 
public struct Double3dPoint
	{
	public double X;
	public double Y;
	public double Z;

	// --------------- Clear ---------
	public void Clear()
		{
		// Resets to the origin; the order of the fields does not matter.
		this.Z = 0;
		this.Y = 0;
		this.X = 0;
		}

	// --------------- Get ---------
	public void Get(ref double x, ref double y, ref double z)
		{
		x = this.X;
		y = this.Y;
		z = this.Z;
		}

	// --------------- Set ---------
	public void Set(double x, double y, double z)
		{
		this.X = x;
		this.Y = y;
		this.Z = z;
		}
	}
