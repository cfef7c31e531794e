/*
 * Shared helpers and small data types for a machine model built on a native geometry and clash
 * kernel reached through Module1. BaseFunctions reads the processor ID and the C: volume serial
 * through WMI into static fields, and derives a serial value and a shuffled request key from them,
 * so its two Get methods must run first. CommonFunctions holds static helpers: slash-separated
 * text splitting, in-place rotations of three-double vectors by degrees, searches over an
 * assembly's solids by their data flags, and calls that read or set kernel properties, bounds and
 * placements, with solid removal done under a view lock the caller supplies. NodeMaterial and
 * MCHAxis each own one native object and destroy it on Dispose, and ClickObject owns a
 * NodeMaterial. CommandButton and MCHAxis turn configuration text and memory values into control
 * kinds and axis positions.
 */
using System;
using System.Collections.Generic;

using System.Management;
using System.Runtime.InteropServices;
using System.Media;

using XSimMem;

/// <summary>
/// Keeps hardware identifiers in static fields shared by all callers. GetCPUID and GetHDID must run
/// before ACTUAL_SERIAL_NUMBER or REQUEST_KEY, which otherwise work on zeros.
/// </summary>
internal class BaseFunctions
{
	/// <summary>
	/// Processor ID parsed as hexadecimal by GetCPUID; it stays 0 until that runs or when no
	/// processor instance is found.
	/// </summary>
	public static ulong CPU_ID;
	/// <summary>
	/// Volume serial of drive C: parsed as hexadecimal by GetHDID.
	/// </summary>
	public static ulong HD_ID;
	public static bool SerialOk;
    /// <summary>
    /// Returns a fixed constant, the same one INTERNAL_SERIAL_NUMBER returns.
    /// </summary>
    public static ulong DUMB_INTERNAL_SERIAL_NUMBER()
    {
        return 1229517917625917456ul;
    }
    public static ulong INTERNAL_SERIAL_NUMBER()
	{
		return 1229517917625917456ul;
	}
	/// <summary>
	/// XOR of the two hardware IDs, so a change in either the processor ID or the C: volume serial
	/// changes the result; with neither ID read it is 0.
	/// </summary>
	public static ulong ACTUAL_SERIAL_NUMBER()
	{
		return (HD_ID ^ CPU_ID);
	}
	public static string REQUEST_KEY()
	{
        // Each ID is written as 16 uppercase hex digits, 32 characters in all: the disk ID in the
        // first half, the processor ID in the second.
        string s = string.Format("{0:X16}{1:X16}", HD_ID, CPU_ID);
        // Emits the 16 two-digit pairs, separated by single spaces, in a fixed shuffled order:
        // pairs 1, 3, 2, 5, 4, 6, 0, 7 of the disk half, then pairs 9, 8, 11, 12, 15, 14, 10, 13.
        // Each pair appears exactly once, so the key is always 47 characters long.
        return s.Substring(2, 2) + " " + s.Substring(6, 2) + " " + s.Substring(4, 2) + " " + s.Substring(10, 2) + " " + s.Substring(8, 2) + " " + s.Substring(12, 2) + " " + s.Substring(0, 2) + " " + s.Substring(14, 2) + " " + s.Substring(18, 2) + " " + s.Substring(16, 2) + " " + s.Substring(22, 2) + " " + s.Substring(24, 2) + " " + s.Substring(30, 2) + " " + s.Substring(28, 2) + " " + s.Substring(20, 2) + " " + s.Substring(26, 2);
	}
	public static void GetCPUID()
	{
		// Reset first, so an empty processor query leaves the field at 0 rather than at an earlier
		// value.
		CPU_ID = 0;
		using (ManagementClass mbs = new ManagementClass("win32_processor"))
		{
            using (ManagementObjectCollection.ManagementObjectEnumerator moc = mbs.GetInstances().GetEnumerator())
            {
                while (moc.MoveNext())
				{
					ManagementObject mo = (ManagementObject)moc.Current;
					// Only the first processor instance is used: its processorID text is parsed as
					// a hexadecimal number and the loop stops at once.
					if (CPU_ID == 0)
					{
						CPU_ID = Convert.ToUInt64(mo.Properties["processorID"].Value.ToString(), 16);
						break;
					}
				}
			}
		}
	}
	public static void GetHDID()
	{
		// Only the logical disk C: is queried, whatever drive the program runs from.
		using (ManagementObject dsk = new ManagementObject(@"Win32_LogicalDisk.DeviceID=""C:"""))
		{
            // Get loads the instance's properties before the indexer reads VolumeSerialNumber,
            // which is parsed as hexadecimal.
            dsk.Get();
			HD_ID = Convert.ToUInt64(dsk["VolumeSerialNumber"].ToString(), 16);
		}
	}
}

/// <summary>
/// Stateless static helpers for the scene tree. Angles passed in are degrees and vectors are raw
/// pointers to three doubles changed in place.
/// </summary>
public class CommonFunctions
{
    /// <summary>
    /// Counterpart of GetDummyObjectFromAssembly: that one looks for the first dummy solid, this
    /// one needs every solid to be a dummy.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe public static bool IsEmptyOrDummyOnlyAssembly(void* assembly)
    {
        // A null assembly, or one with no solids, counts as empty. The method returns false at the
        // first solid that has no data or whose dummy flag is 0.
        if (assembly != null)
        {
            // Solids are visited along the kernel's first/next chain until it returns null.
            _LtSessionPrim* solid = Module1.LiViAssemblyGetFirstSolid(assembly);
            if (solid != null)
            {
                do
                {
                    SessionPrimData* data = Module1.GetSessionPrimData(solid);
                    if (data == null || data->dummy == 0)
                    {
                        return false;
                    }
                    solid = Module1.LiViSolidGetNextInAssembly(solid);
                } while (solid != null);
            }
        }
        return true;
    }

    /// <summary>
    /// Splits at the first '/': returns the text after it and keeps the text before it in s.
    /// Example: "X12/V3" returns "V3" and leaves s as "X12". Without a '/' it returns an empty
    /// string and s is unchanged.
    /// </summary>
    public static string ExtractOptionFromString(ref string s)
    {
        int n;
        string e;

        n = s.IndexOf("/");
        if (n >= 0)
        {
            e = s.Remove(0, n + 1);
            s = s.Remove(n, s.Length - n);
            return e;
        }
        return "";
    }

    /// <summary>
    /// The opposite split of ExtractOptionFromString: returns the part before the first '/' and
    /// keeps the rest in s.
    /// </summary>
    public static string ExtractStringFromOptions(ref string s)
    {
        return ExtractStringFromString(ref s, "/");
    }

    /// <summary>
    /// Returns the text before the first separator and leaves the text after it in s, so repeated
    /// calls consume s piece by piece. Example: s "A,B,C" with "," returns "A" and leaves "B,C".
    /// With no separator it returns all of s and sets s to empty.
    /// </summary>
    public static string ExtractStringFromString(ref string s, string separator)
    {
        int n;
        string e;

        n = s.IndexOf(separator);
        if (n >= 0)
        {
            e = s.Remove(n, s.Length - n);
            s = s.Remove(0, n + 1);
        }
        else
        {
            e = s;
            s = "";
        }
        return e;
    }

    /// <summary>
    /// Turns v in place about the X axis and leaves v[0] alone. Positive angles turn Y toward -Z:
    /// (0, 1, 0) at 90 degrees becomes (0, 0, -1).
    /// </summary>
    public static unsafe void RotateVectorAroundX(double* v ,double angle)
    {
        double cosAngle,sinAngle;
        double tmpZ;

        angle = angle * (Math.PI / 180.0);
        sinAngle = Math.Sin(angle);
        cosAngle = Math.Cos(angle);
        // The new Z goes to a temporary so the Y update below still reads the old Z.
        tmpZ = v[2] * cosAngle  -  v[1] * sinAngle;
        v[1] =  v[1] * cosAngle  +  v[2] * sinAngle;
        v[2] = tmpZ;   
    }

    /// <summary>
    /// Turns v about the Y axis and leaves v[1] alone. Positive angles turn X toward -Z: (1, 0, 0)
    /// at 90 degrees becomes (0, 0, -1).
    /// </summary>
    public static unsafe void RotateVectorAroundY(double* v, double angle)
    {
        double cosAngle, sinAngle;
        double tmpZ;

        angle = angle * (Math.PI / 180.0);
        sinAngle = Math.Sin(angle);
        cosAngle = Math.Cos(angle);
        tmpZ = v[2] * cosAngle - v[0] * sinAngle;
        v[0] = v[0] * cosAngle + v[2] * sinAngle;
        v[2] = tmpZ;
    }

    /// <summary>
    /// Turns v about the Z axis and leaves v[2] alone. Positive angles turn X toward -Y: (1, 0, 0)
    /// at 90 degrees becomes (0, -1, 0).
    /// </summary>
    public static unsafe void RotateVectorAroundZ(double* v, double angle)
    {
        double cosAngle, sinAngle;
        double tmpY;

        angle = angle * (Math.PI / 180.0);
        sinAngle = Math.Sin(angle);
        cosAngle = Math.Cos(angle);
        tmpY = v[1] * cosAngle - v[0] * sinAngle;
        v[0] = v[0] * cosAngle + v[1] * sinAngle;
        v[1] = tmpY;
    }

    /// <summary>
    /// Turns v by angle degrees about the axis a through the origin using the axis-angle rotation
    /// matrix. a is used as given, so it needs unit length for v to keep its length. Example: (0,
    /// 1, 0) about a = (0, 0, 1) at 90 degrees becomes (-1, 0, 0).
    /// </summary>
    public static unsafe void RotateVectorAroundAxis(double* v, double* a, double angle)
    {
        double tmpXY, tmpXZ, tmpYX, tmpYZ, tmpZX, tmpZY;
        double cosAngle, sinAngle, oneMinusCos;
        double tmpY, tmpZ;

        angle = angle * (Math.PI / 180.0);
        sinAngle = Math.Sin(angle);
        cosAngle = Math.Cos(angle);
        oneMinusCos = 1.0 - cosAngle;
        tmpXY = a[0] * a[1] * oneMinusCos;
        tmpXZ = a[2] * sinAngle;

        tmpYZ = a[1] * a[2] * oneMinusCos;
        tmpYX = a[0] * sinAngle;
        // New Y and Z are computed from the old components before v[0] is overwritten; all three
        // rows read only the original v.
        tmpY = (a[1] * a[1] * oneMinusCos + cosAngle) * v[1] + (tmpXZ + tmpXY) * v[0] + (tmpYZ - tmpYX) * v[2];

        tmpZX = a[0] * a[2] * oneMinusCos;
        tmpZY = a[1] * sinAngle;
        tmpZ = (tmpZX - tmpZY) * v[0] + (tmpYX + tmpYZ) * v[1] + (a[2] * a[2] * oneMinusCos + cosAngle) * v[2];

        v[0] = (a[0] * a[0] * oneMinusCos + cosAngle) * v[0] + (tmpXY - tmpXZ) * v[1] + (tmpZY + tmpZX) * v[2];
        v[1] = tmpY;
        v[2] = tmpZ;
    }

    /// <summary>
    /// Applies to each of the three vectors, usually the axes of one frame, the same X, then Y,
    /// then Z turns as the single-axis methods above. The order matters because rotations do not
    /// commute, and any zero angle is skipped.
    /// </summary>
    public static unsafe void RotateVectorsAroundXYZ(double* vx, double* vy, double* vz, double rx, double ry, double rz)
    {
        if (rx != 0.0)
        {
            double cosAngle, sinAngle;
            double tmpZ;
            double angle;

            angle = rx * (Math.PI / 180.0);
            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpZ = vx[2] * cosAngle - vx[1] * sinAngle;
            vx[1] = vx[1] * cosAngle + vx[2] * sinAngle;
            vx[2] = tmpZ;

            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpZ = vy[2] * cosAngle - vy[1] * sinAngle;
            vy[1] = vy[1] * cosAngle + vy[2] * sinAngle;
            vy[2] = tmpZ;

            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpZ = vz[2] * cosAngle - vz[1] * sinAngle;
            vz[1] = vz[1] * cosAngle + vz[2] * sinAngle;
            vz[2] = tmpZ;
        }
        if (ry != 0.0)
        {
            double cosAngle, sinAngle;
            double tmpZ;
            double angle;

            angle = ry * (Math.PI / 180.0);
            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpZ = vx[2] * cosAngle - vx[0] * sinAngle;
            vx[0] = vx[0] * cosAngle + vx[2] * sinAngle;
            vx[2] = tmpZ;

            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpZ = vy[2] * cosAngle - vy[0] * sinAngle;
            vy[0] = vy[0] * cosAngle + vy[2] * sinAngle;
            vy[2] = tmpZ;

            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpZ = vz[2] * cosAngle - vz[0] * sinAngle;
            vz[0] = vz[0] * cosAngle + vz[2] * sinAngle;
            vz[2] = tmpZ;
        }
        if (rz != 0.0)
        {
            double cosAngle, sinAngle;
            double tmpY;
            double angle;

            angle = rz * (Math.PI / 180.0);
            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpY = vx[1] * cosAngle - vx[0] * sinAngle;
            vx[0] = vx[0] * cosAngle + vx[1] * sinAngle;
            vx[1] = tmpY;

            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpY = vy[1] * cosAngle - vy[0] * sinAngle;
            vy[0] = vy[0] * cosAngle + vy[1] * sinAngle;
            vy[1] = tmpY;

            sinAngle = Math.Sin(angle);
            cosAngle = Math.Cos(angle);
            tmpY = vz[1] * cosAngle - vz[0] * sinAngle;
            vz[0] = vz[0] * cosAngle + vz[1] * sinAngle;
            vz[1] = tmpY;
        }
    }

    /// <summary>
    /// Fills vx, vy and vz with the solid's axes. The kernel supplies only X and Z, and Y is
    /// derived from them. A null solid gets the identity frame and false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe public static bool GetSessionSolidAxes(_LtSessionPrim* solid, double* vx, double* vy, double* vz)
    {
        //assi locali solido
        if (solid != null)
        {
            Module1.LiViSolidGetAxes(solid, vx, vz);
            // vy is the cross product vz × vx, which completes a right-handed frame: vx (1, 0, 0)
            // and vz (0, 0, 1) give vy (0, 1, 0).
            vy[0] = vz[1] * vx[2] - vz[2] * vx[1];
            vy[1] = vx[0] * vz[2] - vx[2] * vz[0];
            vy[2] = vz[0] * vx[1] - vz[1] * vx[0];
            return true;
        }
        else
        {
            vx[0] = 1.0; vx[1] = 0.0; vx[2] = 0.0;
            vy[0] = 0.0; vy[1] = 1.0; vy[2] = 0.0;
            vz[0] = 0.0; vz[1] = 0.0; vz[2] = 1.0;
            return false;
        }
    }

    /// <summary>
    /// Calls GetSessionSolidAxes first, so the axes are filled in both outcomes. It returns false
    /// only for a null solid.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe public static bool GetSessionSolidAxesAndPosition(_LtSessionPrim* solid, double* vx, double* vy, double* vz, double *pos)
    {
        //pos assoluta_solido
        if (GetSessionSolidAxes(solid, vx, vy, vz))
        {
            // The position is read from the solid when one exists, otherwise pos is the origin.
            Module1.LiViSolidGetPosition(solid, pos);
            return true;
        }
        else
        {
            pos[0] = 0.0; pos[1] = 0.0; pos[2] = 0.0;
            return false;
        }
    }

    /// <summary>
    /// Returns the first solid whose data has the dummy flag set. Solids without data are skipped.
    /// Returns null for a null assembly or one with no dummy solid.
    /// </summary>
    unsafe public static _LtSessionPrim* GetDummyObjectFromAssembly(void* assembly)
    {
        _LtSessionPrim* solid;
        SessionPrimData* data;

        if (assembly != null)
        {
            solid = Module1.LiViAssemblyGetFirstSolid(assembly);
            if (solid != null)
            {
                do
                {
                    data = Module1.GetSessionPrimData(solid);
                    if (data != null && data->dummy != 0)
                    {
                        return solid;
                    }
                    solid = Module1.LiViSolidGetNextInAssembly(solid);
                } while (solid != null);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first solid that has no data, or whose dummy, fixture and clamp flags are all 0.
    /// Returns null when no solid qualifies.
    /// </summary>
    unsafe public static _LtSessionPrim* GetFixtureSolidFromAssembly(void* assembly)
    {
        _LtSessionPrim* solid;
        SessionPrimData* data;

        if (assembly != null)
        {
            solid = Module1.LiViAssemblyGetFirstSolid(assembly);
            if (solid != null)
            {
                do
                {
                    data = Module1.GetSessionPrimData(solid);
                    if (data == null || (data->dummy == 0 && data->fixture == 0 && data->clamp == 0))
                    {
                        return solid;
                    }
                    solid = Module1.LiViSolidGetNextInAssembly(solid);
                } while (solid != null);
            }
        }
        return null;
    }

    /// <summary>
    /// Starts at the given assembly and climbs through its parents, returning the first solid of
    /// the nearest one that has any, or null when none up to the root has. The given assembly
    /// reaches the kernel before any null test.
    /// </summary>
    unsafe public static _LtSessionPrim* GetParentAssemblySessionSolid(void* assembly)
    {
        _LtSessionPrim* solid;

        do
        {
            solid = Module1.LiViAssemblyGetFirstSolid(assembly);
            // The parent is fetched even after a solid is found; the loop test then stops on the
            // solid.
            assembly = Module1.LiViAssemblyGetParent(assembly);
        } while (solid == null && assembly != null);

        return solid;
    }

    /// <summary>
    /// Returns the parent of the assembly that holds the solid, not that assembly itself. Returns
    /// null when the solid is in no assembly.
    /// </summary>
    unsafe public static void* GetParentAssemblyOfSessionSolid(_LtSessionPrim* solid)
    {
        void* assembly;

        assembly = Module1.LiViSolidGetAssembly(solid);
        if (assembly != null)
        {
            return Module1.LiViAssemblyGetParent(assembly);
        }
        return null;
    }

    /// <summary>
    /// Returns the signed sweep in degrees from the start point to the end point around the centre:
    /// positive counter-clockwise, negative clockwise. Example: start (1, 0), end (0, 1), centre
    /// (0, 0) gives 90 counter-clockwise and -270 clockwise. Equal start and end angles give 0, not
    /// a full turn.
    /// </summary>
    public static double CalculateArcAngle(double x0, double y0, double x1, double y1, double xc, double yc, [MarshalAs(UnmanagedType.U1)] bool clockwise)
    {
        double tetha0;
        double tetha1;
        double tetha;

        tetha0 = Math.Atan2(y0 - yc, x0 - xc);
        tetha1 = Math.Atan2(y1 - yc, x1 - xc);

        // Atan2 returns angles in (-π, π]. Adding a turn to the end angle counter-clockwise, or to
        // the start angle clockwise, makes the difference carry the arc's direction.
        if (clockwise == false)
        {
            if (tetha1 < tetha0)
            {
                tetha1 += Math.PI * 2.0;
            }
        }
        else
        {
            if (tetha0 < tetha1)
            {
                tetha0 += Math.PI * 2.0;
            }
        }
        tetha = tetha1 - tetha0;

        if (tetha > 2.0 * Math.PI)
        {
            do
            {
                tetha -= Math.PI * 2.0;
            } while (tetha > Math.PI * 2.0);
        }

        if (tetha < -2.0 * Math.PI)
        {
            do
            {
                tetha += Math.PI * 2.0;
            } while (tetha < -Math.PI * 2.0);
        }

        return (tetha * 180.0 / Math.PI);
    }

    /// <summary>
    /// The text is one hexadecimal number 0xRRGGBB, so "FF8000" gives 255, 128, 0 and "FF" gives
    /// 0, 0, 255. Text that is not hexadecimal throws a FormatException.
    /// </summary>
    public static void HexStringToRGB(string s, ref int rr, ref int gg, ref int bb)
    {
        // Trim allows surrounding spaces. Only the low 24 bits are kept, so "80FF8000" also gives
        // 255, 128, 0.
        int v = Convert.ToInt32(s.Trim(), 16);
        rr = (v >> 16) & 0xFF;
        gg = (v >> 8) & 0xFF;
        bb = v & 0xFF;
    }

    /// <summary>
    /// Takes the solid out of the assembly and the session under the view lock; the kernel frees
    /// its primitive with it. A primitive never added to the session is destroyed alone.
    /// </summary>
    unsafe public static void ReleaseGraphicSolid(object view_lock, ref _LtSessionPrim* solid, ref _prim* prim, void* assembly)
    {
        // Monitor locks are re-entrant, so the nested ReleaseGraphicSolid call can take the same
        // view lock again on this thread.
        System.Threading.Monitor.Enter(view_lock);
        try
        {
            if (solid != null)
                ReleaseGraphicSolid(view_lock, ref solid, assembly);
            else if (prim != null)
                Module1.MwPrimitiveDestroy(prim);
            // Cleared in both branches, so the caller's pointer no longer refers to the freed
            // primitive.
            prim = null;
        }
        finally
        {
            System.Threading.Monitor.Exit(view_lock);
        }
    }

    /// <summary>
    /// Removes the solid from its assembly only when an assembly is passed, then removes it from
    /// the session and clears the caller's pointer. A null solid does nothing.
    /// </summary>
    unsafe public static void ReleaseGraphicSolid(object view_lock, ref _LtSessionPrim* solid, void* assembly)
    {
        System.Threading.Monitor.Enter(view_lock);
        try
        {
            if (solid != null)
            {
                if (assembly != null)
                    Module1.LiViAssemblyRemoveSolid(solid);
                Module1.LiSessionRemovePrim(solid);
                solid = null;
            }
        }
        finally
        {
            System.Threading.Monitor.Exit(view_lock);
        }
    }

    /// <summary>
    /// Moves p by distance d along the direction of v, whatever v's length; a zero v leaves p.
    /// </summary>
    unsafe public static void MoveDoublePointOnDoubleVector(double* p, double* v, double d)
    {
        double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        // Dividing by the length makes only the direction count. Example: p (0, 0, 0), v (0, 0, 2)
        // and d 5 move p to (0, 0, 5).
        if (l > 0.0)
        {
            p[0] += v[0] / l * d;
            p[1] += v[1] / l * d;
            p[2] += v[2] / l * d;
        }
    }

    /// <summary>
    /// Session prim property 4 is the clash tolerance (a double).
    /// </summary>
    unsafe public static void SetSoftClashTollerance(_LtSessionPrim* solid, double tollerance)
    {
        // Type 2 goes with the d member, as type 1 goes with i and types 3, 4 and 11 go with p
        // elsewhere in this code.
        _data d = default(_data);
        d.type = 2;
        d.d = tollerance;
        Module1.LiSessionPrimSetProperty(solid, 4, &d);
    }

    /// <summary>
    /// Session prim property 3 is the passive flag: passive solids take no part in clashes.
    /// </summary>
    unsafe public static void SetSessionPrimePassiveMode(_LtSessionPrim* solid, [MarshalAs(UnmanagedType.U1)] bool passive)
    {
        // Type 1 carries an integer: true is sent as 1, false as 0.
        _data d = default(_data);
        d.type = 1;
        d.i = passive ? 1 : 0;
        Module1.LiSessionPrimSetProperty(solid, 3, &d);
    }

    /// <summary>
    /// Moves the solid so that the centre of its bounds is the origin. A null solid is left alone.
    /// </summary>
    unsafe public static void TranslateSolidCenterToZero(_prim* solid)
    {
        // Six doubles: minimum x, y, z, then maximum x, y, z. Example: bounds (2, 0, 0) to (4, 2,
        // 2) move the solid by (-3, -1, -1).
        double* b = stackalloc double[6];
        if (solid != null && GetSolidBounds(solid, b))
            MoveSolid(solid, -(b[0] + b[3]) * 0.5, -(b[1] + b[4]) * 0.5, -(b[2] + b[5]) * 0.5);
    }

    /// <summary>
    /// Session prim property 5 is the primitive it holds.
    /// </summary>
    unsafe public static _prim* GetPrimFromSessionSolid(_LtSessionPrim* solid)
    {
        _data d = default(_data);
        // A non-zero kernel return yields null, just as a null solid does.
        if (solid == null || Module1.LiSessionPrimGetProperty(solid, 5, &d) != 0)
            return null;
        return (_prim*)d.p;
    }

    /// <summary>
    /// Property 1 of a primitive: its bounds (minx, miny, minz, maxx, maxy, maxz) in its own
    /// coordinates.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe public static bool GetSolidBounds(_prim* solid, double* b)
    {
        // Type 3 with p set to b makes the kernel write the six bounds into the caller's buffer. A
        // null solid returns false before the kernel is called.
        _data d = default(_data);
        d.type = 3;
        d.p = b;
        return solid != null && Module1.LiPrimitiveGetSolidProperty(solid, 1, &d) == 0;
    }

    /// <summary>
    /// The volume of the solid's bounds, 0 without a solid.
    /// </summary>
    unsafe public static double GetSessionSolidBoundsVolume(_LtSessionPrim* solid)
    {
        // A solid without a primitive fails here, because GetPrimFromSessionSolid then returns
        // null. Example: bounds (0, 0, 0) to (2, 3, 4) give 24.
        double* b = stackalloc double[6];
        if (!GetSolidBounds(GetPrimFromSessionSolid(solid), b))
            return 0.0;
        return (b[3] - b[0]) * (b[4] - b[1]) * (b[5] - b[2]);
    }

    /// <summary>
    /// The world position of the centre of the solid's bounds.
    /// </summary>
    unsafe public static void GetSessionSolidCenter(_LtSessionPrim* solid, double* c)
    {
        double* b = stackalloc double[6];
        // The X, Y and Z axes stored back to back, three doubles each.
        double* v = stackalloc double[9];
        // c first receives the solid's world position. It is then moved along each local axis by
        // the midpoint of the bounds on that axis. Example: position (10, 0, 0), identity axes and
        // bounds (0, 0, 0) to (2, 4, 6) give (11, 2, 3). If the bounds cannot be read, c is left
        // untouched.
        if (GetSolidBounds(GetPrimFromSessionSolid(solid), b) && GetSessionSolidAxesAndPosition(solid, v, v + 3, v + 6, c))
        {
            for (int i = 0; i < 3; i++)
                MoveDoublePointOnDoubleVector(c, v + i * 3, (b[i] + b[i + 3]) * 0.5);
        }
    }

    /// <summary>
    /// The world frame of an assembly, read through a solid set at its origin in it. The solid's
    /// own placement is lost, and it is left in the assembly only if it already was there.
    /// </summary>
    unsafe public static void GetAssemblyAxesAndPosition(_LtSessionPrim* solid, void* assembly, double* vx, double* vy, double* vz, double* pos)
    {
        bool added = false;
        if (assembly != null && Module1.LiViSolidGetAssembly(solid) == null)
        {
            Module1.LiViAssemblyAddSolid(assembly, solid);
            added = true;
        }
        // The solid is set to the identity frame at the origin relative to the assembly, so
        // reading its placement back yields the assembly's own frame.
        pos[0] = pos[1] = pos[2] = 0.0;
        // With a null solid this only writes identity axes into vx, vy and vz, which then serve as
        // input to SetAxes.
        GetSessionSolidAxes(null, vx, vy, vz);
        Module1.LiViSolidSetPosition(solid, pos);
        Module1.LiViSolidSetAxes(solid, vx, vz);
        GetSessionSolidAxesAndPosition(solid, vx, vy, vz, pos);
        // Membership is restored to what it was on entry, but the solid's position and axes stay
        // reset.
        if (added)
            Module1.LiViAssemblyRemoveSolid(solid);
    }

    /// <summary>
    /// Places the solid, which is or will be in the assembly, at a world position with world axes
    /// vx and vz: the kernel takes placements relative to the assembly.
    /// </summary>
    unsafe public static void SetSessionSolidWorldAxesAndPosition(_LtSessionPrim* solid, void* assembly, double* vx, double* vz, double* pos)
    {
        // c holds the assembly origin in its first three doubles, then its X, Y and Z axes.
        double* c = stackalloc double[12];
        double* l = stackalloc double[9];
        GetAssemblyAxesAndPosition(solid, assembly, c + 3, c + 6, c + 9, c);
        // Each world vector is projected onto the assembly's axes, which inverts the frame when
        // those axes are orthonormal. l holds the local position, then the local X axis, then the
        // local Z axis. Example: assembly at (10, 0, 0) with identity axes and pos (12, 1, 0)
        // gives local position (2, 1, 0).
        for (int i = 0; i < 3; i++)
        {
            double* a = c + 3 + i * 3;
            l[i] = a[0] * (pos[0] - c[0]) + a[1] * (pos[1] - c[1]) + a[2] * (pos[2] - c[2]);
            l[3 + i] = a[0] * vx[0] + a[1] * vx[1] + a[2] * vx[2];
            l[6 + i] = a[0] * vz[0] + a[1] * vz[1] + a[2] * vz[2];
        }
        Module1.LiViSolidSetPosition(solid, l);
        Module1.LiViSolidSetAxes(solid, l + 3, l + 6);
    }

    /// <summary>
    /// Builds a translation transform, hands it to the primitive and destroys it right after the
    /// call, so every move creates and frees its own transform.
    /// </summary>
    unsafe public static void MoveSolid(_prim* solid, double x, double y, double z)
    {
        double* d = stackalloc double[3];
        d[0] = x;
        d[1] = y;
        d[2] = z;
        void* t = Module1.MwTransformCreate();
        Module1.MwTransformTranslate(t, d);
        Module1.LiPrimitiveSetSolidTransform(solid, t);
        Module1.MwTransformDestroy(t);
    }

    /// <summary>
    /// Turns the solid by rx, ry and rz degrees about the X, Y and Z axes through the origin, in
    /// that order.
    /// </summary>
    unsafe public static void RotateSolid(_prim* solid, double rx, double ry, double rz)
    {
        // All-zero angles return before any transform is created.
        if (rx == 0.0 && ry == 0.0 && rz == 0.0)
            return;
        double* o = stackalloc double[3];
        double* a = stackalloc double[3];
        void* t = Module1.MwTransformCreate();
        // Each pass sets o to the origin and a to the unit vector of axis i, then adds that
        // rotation to the same transform, so the X, Y and Z rotations build up in one transform.
        for (int i = 0; i < 3; i++)
        {
            double r = (i == 0) ? rx : (i == 1) ? ry : rz;
            o[0] = o[1] = o[2] = a[0] = a[1] = a[2] = 0.0;
            a[i] = 1.0;
            if (r != 0.0)
                Module1.MwTransformRotateAxisByDegrees(t, o, a, r);
        }
        Module1.LiPrimitiveSetSolidTransform(solid, t);
        Module1.MwTransformDestroy(t);
    }
}

/// <summary>
/// Owns one native material and the edge settings of a node. Dispose and ReplaceColor destroy the
/// held material, so the pointer must not also be freed by another owner.
/// </summary>
public class NodeMaterial : IDisposable
{
    unsafe public _LtMaterial* Material;
    public int Transparency;
    /// <summary>
    /// Edge colour components, 0..255 each, filled from hex text by SetEdgeColorFromString.
    /// </summary>
    public int rrEdge, ggEdge, bbEdge;
    public bool ShowEdges;
    public double EdgesTollerance;
    unsafe public NodeMaterial(_LtMaterial* material, int transparency)
    {
        Material = material;
        Transparency = transparency;
        bbEdge = ggEdge = rrEdge = 0;
        ShowEdges = false;
        EdgesTollerance = 0.0;
    }

    /// <summary>
    /// Destroys the material and nulls the field, so a second Dispose does nothing.
    /// </summary>
    unsafe void removeFromMemory()
    {
        _LtMaterial* material;

        material = Material;
        if (material != null)
        {
            Module1.MwMaterialDestroy(material);
            Material = null;
        }
    }

    public void SetEdgeColorFromString(string data)
    {
        // Setting a colour from text also turns on ShowEdges, which SetSessionSolidEdgesColour
        // requires before it does anything.
        CommonFunctions.HexStringToRGB(data, ref rrEdge, ref ggEdge, ref bbEdge);
        ShowEdges = true;
    }

    /// <summary>
    /// The held material is destroyed before the new one is stored, so the new one must be a
    /// different object.
    /// </summary>
    unsafe public void ReplaceColor(_LtMaterial* material, int transparency)
    {
        if (Material != null)
        {
            Module1.MwMaterialDestroy(Material);
        }
        Material = material;
        Transparency = transparency;
    }

    /// <summary>
    /// Nothing happens when either the primitive or the material is missing.
    /// </summary>
    unsafe public void SetSolidMaterial(_prim* prim)
    {
        if (prim != null && Material != null)
            Module1.MwPrimitiveSetMaterial(prim, Material);
    }

    /// <summary>
    /// Session prim property 6 is the material a tool gives the faces it cuts.
    /// </summary>
    unsafe public void SetToolCutMaterial(_LtSessionPrim* session_prim)
    {
        // Type 11 carries the material pointer in p. It is sent only when both the session prim
        // and the material exist.
        _data d = default(_data);
        d.type = 11;
        d.p = Material;
        if (session_prim != null && Material != null)
            Module1.LiSessionPrimSetProperty(session_prim, 6, &d);
    }

    /// <summary>
    /// Visual property 6 is the edge colour (0..1), 7 whether edges are drawn; only when ShowEdges.
    /// </summary>
    unsafe public void SetSessionSolidEdgesColour(_LtSessionPrim* session_prim)
    {
        if (session_prim != null && ShowEdges)
        {
            float* col = stackalloc float[3];
            // Scaled from 0..255 to 0..1: 255, 128, 0 gives 1.0, about 0.502 and 0.0.
            col[0] = (float)(rrEdge / 255.0);
            col[1] = (float)(ggEdge / 255.0);
            col[2] = (float)(bbEdge / 255.0);
            _data d = default(_data);
            d.type = 4;
            d.p = col;
            Module1.LiSessionPrimSetVisualProperty(session_prim, 6, &d);
            // The same block is reused with type 1 and value 1 to switch edge drawing on.
            d.type = 1;
            d.i = 1;
            Module1.LiSessionPrimSetVisualProperty(session_prim, 7, &d);
        }
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // The material is freed only on the disposing path.
        if (disposing != false)
        {
            removeFromMemory();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// State of a clickable part: a Pressed flag mirrored into memAddress, plus an original colour and
/// a clicked colour. The colours are stored as 0..255 integers and handed out as 0..1 floats.
/// </summary>
public class ClickObject : IDisposable
{
    /// <summary>
    /// Not freed by Dispose; only Material is.
    /// </summary>
    unsafe public void* Assembly;

    public bool Pressed;
    public NodeMaterial Material;
    public int rrOriginal, ggOriginal, bbOriginal;     //colore di default
    public int rrClicked, ggClicked, bbClicked;     //colore per essere toccato

    /// <summary>
    /// ChangeStatus writes 1 here when the part becomes pressed and 0 when it becomes released.
    /// </summary>
    public MemoryAddress memAddress;

    public ClickObject()
    {
        memAddress.Clear();
        Pressed = false;
        Material = null;
        rrOriginal = ggOriginal = bbOriginal = 0;
        rrClicked = ggClicked = bbClicked = 0;
    }

    void removeFromMemory()
    {
        // The click object owns the copy of its node's material that a click recolours.
        if (Material != null)
        {
            // The click object owns this NodeMaterial, so disposing it also destroys the native
            // material inside.
            Material.Dispose();
            Material = null;
        }
    }

    public void ChangeStatus()
    {
        // Flips Pressed: a released part becomes pressed with ActVal 1, and a pressed part becomes
        // released with ActVal 0.
        byte newStatus = (byte)(this.Pressed ? 0 : 1);
        this.Pressed = (newStatus != 0);
        this.memAddress.ActVal = (newStatus == 0) ? (0) : (1);
    }
    public void SetOriginalColour(double rr, double gg, double bb)
    {
        // Components in 0..1 are scaled to 0..255 and rounded by Convert.ToInt16 to the nearest
        // even value on ties: 0.5 gives 127.5, which becomes 128.
        this.rrOriginal = Convert.ToInt16(rr * 255);
        this.ggOriginal = Convert.ToInt16(gg * 255);
        this.bbOriginal = Convert.ToInt16(bb * 255);
    }
    public void SetOriginalColour(string col)
    {
        // Same hex format as HexStringToRGB: "00FF00" gives 0, 255, 0.
        CommonFunctions.HexStringToRGB(col, ref this.rrOriginal, ref this.ggOriginal, ref this.bbOriginal);
    }
    public void SetClickedColour(double rr, double gg, double bb)
    {
        this.rrClicked = Convert.ToInt16(rr * 255);
        this.ggClicked = Convert.ToInt16(gg * 255);
        this.bbClicked = Convert.ToInt16(bb * 255);
    }
    public void SetClickedColour(string col)
    {
        CommonFunctions.HexStringToRGB(col, ref this.rrClicked, ref this.ggClicked, ref this.bbClicked);
    }
    unsafe public void GetOriginalColour(float* col)
    {
        // Scaled back to 0..1 floats for the kernel's colour properties.
        col[0] = (float)(this.rrOriginal / 255.0);
        col[1] = (float)(this.ggOriginal / 255.0);
        col[2] = (float)(this.bbOriginal / 255.0);
    }
    unsafe public void GetClickedColour(float* col)
    {
        col[0] = (float)(this.rrClicked / 255.0);
        col[1] = (float)(this.ggClicked / 255.0);
        col[2] = (float)(this.bbClicked / 255.0);
    }

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            // Disposes the owned NodeMaterial only on the disposing path.
            removeFromMemory();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Kinds of panel control. SetType maps text codes onto them, and CheckAdditionalOptions can switch
/// a button to AxisSelector.
/// </summary>
public enum CommandButtonType
{
    Button,
    LightButton,
    Light,
    KeySelector,
    Selector,
    ThreePosLightSelector,
    Emergency,
    AxisSelector,
    LedButton,
    Potentiometer
}

/// <summary>
/// One panel command: its kind, colour and function text, a read address, and two write addresses
/// with a write range wMinVal..wMaxVal, which is 0..1 by default.
/// </summary>
public class CommandButton
{
    public CommandButtonType Type;
    public string Color;
    public string Function;
    public int Panel;
    public int AxisSelector;

    public MemoryAddress rAddress;
    public MemoryAddress wAddressLeft;
    public MemoryAddress wAddressRight;
    public int wMinVal, wMaxVal;

    public CommandButton()
    {
        Type = CommandButtonType.Button;
        Color = Function = "";
        AxisSelector = 0;
        Panel = 0;
        wMinVal = 0; wMaxVal = 1;
        rAddress.Clear(); rAddress.ActVal = 0;
        wAddressLeft.Clear(); wAddressLeft.ActVal = 0;
        wAddressRight.Clear(); wAddressRight.ActVal = 0;
    }
    /// <summary>
    /// Matching is exact and case-sensitive. An unknown code leaves Type unchanged, which is Button
    /// after construction.
    /// </summary>
    public void SetType(string type)
    {
        if (type == "PS_LS")
        {
            Type = CommandButtonType.LightButton;
        }
        else if (type == "LS")
        {
            Type = CommandButtonType.Light;
        }
        else if (type == "PS")
        {
            Type = CommandButtonType.Button;
        }
        else if (type == "KEYSEL")
        {
            Type = CommandButtonType.KeySelector;
        }
        else if (type == "SEL")
        {
            Type = CommandButtonType.Selector;
        }
        else if (type == "SEL_3P_LS")
        {
            Type = CommandButtonType.ThreePosLightSelector;
        }
        else if (type == "PS_EM")
        {
            Type = CommandButtonType.Emergency;
        }
        else if (type == "PS_AX")
        {
            Type = CommandButtonType.AxisSelector;
        }
        else if (type == "PS_LED")
        {
            Type = CommandButtonType.LedButton;
        }
        else if (type == "POT")
        {
            Type = CommandButtonType.Potentiometer;
        }
    }
    /// <summary>
    /// Splits data at '/'. data keeps the first part. The second part is either 'V' followed by an
    /// axis number, or a range min..max. When write is true, a third part is read as an
    /// invariant-culture number into the left write address. Example: "X10/0..5/2.5" with write
    /// leaves "X10", range 0..5 and factor 2.5.
    /// </summary>
    public void CheckAdditionalOptions(ref string data, [MarshalAs(UnmanagedType.U1)] bool write)
    {
        string[] ss;
        int n;

        ss = data.Split('/');

        if (ss.Length > 1)
        {
            data = ss[0];

            // The first 'V' anywhere in the part counts, and the text after it is parsed: "V2"
            // gives axis 2.
            n = ss[1].IndexOf("V");
            if (n >= 0)
            {
                Type = CommandButtonType.AxisSelector;
                AxisSelector = Convert.ToInt16(ss[1].Remove(0, n + 1));
            }
            else
            {
                n = ss[1].IndexOf("..");
                // n > 0 requires text before "..", so "..5" is ignored. A range is taken only when
                // write is true.
                if (n > 0 && write == true)
                {
                    wMinVal = Convert.ToInt16(ss[1].Substring(0, n));
                    wMaxVal = Convert.ToInt16(ss[1].Remove(0, n+2));
                }
            }
            if (ss.Length > 2 && write == true)
            {
                // Only the left write address gets this factor.
                wAddressLeft.Kdiv =Convert.ToDouble(ss[2], System.Globalization.NumberFormatInfo.InvariantInfo);
            }
        }
    }
}

/// <summary>
/// A machine axis: origin (Ox, Oy, Oz), direction (Vx, Vy, Vz), linear or rotary, and a position
/// taken from a memory address or from a named variable. It owns the native axis in Axis and
/// destroys it on Dispose.
/// </summary>
public class MCHAxis : IDisposable
    {
        unsafe public void* Axis;

        public bool Linear;
        public double Ox, Oy, Oz;
        public double Vx, Vy, Vz;

        public MemoryAddress memAddress;
        public MemoryRange memRange;
        /// <summary>
        /// Offset added to the position in every branch of GetPos.
        /// </summary>
        public double ZeroPos;

        //attributi per gestione posizione su variabile
        public bool IsFromVariable;
        public string VariableName;
        /// <summary>
        /// GetPos uses this value instead of memAddress when IsFromVariable is set.
        /// </summary>
        public double VariableValue;
        public bool VariableChanged;
        unsafe public MCHAxis()
        {
            Axis = null;
            memAddress.Clear();
            memRange.Clear();
            this.Ox = 0.0;
            this.Oy = 0.0;
            this.Oz = 0.0;
            this.Vx = 0.0;
            this.Vy = 0.0;
            this.Vz = 0.0;
            this.ZeroPos = 0.0;
            Linear = true;
            IsFromVariable = false;
            VariableName = "";
            VariableValue = 0.0;
            VariableChanged = false;
        }

        /// <summary>
        /// Destroys the native axis and nulls the field, so a second Dispose does nothing.
        /// </summary>
        unsafe void removeFromMemory()
        {
            void* axis;

            axis = Axis;
            if (axis != null)
            {
                Module1.LiViMachineAxisDestroy(axis);
                Axis = null;
            }
        }

        public void SetOrigin(double x, double y, double z)
        {
            this.Ox = x;
            this.Oy = y;
            this.Oz = z;
        }

        /// <summary>
        /// Shifts the origin by the given offsets, unlike SetOrigin, which replaces it.
        /// </summary>
        public void MoveOrigin(double x, double y, double z)
        {
            this.Ox = this.Ox + x;
            this.Oy = this.Oy + y;
            this.Oz = this.Oz + z;
        }

        public void SetVector(double x, double y, double z)
        {
            this.Vx = x;
            this.Vy = y;
            this.Vz = z;
        }

        /// <summary>
        /// This and the next five setters each set a unit vector along one world axis and whether
        /// the axis slides (linear) or turns (rotary).
        /// </summary>
        public void SetLinearAxisX()
        {
            this.Linear=true;
            this.Vx = 1.0;
            this.Vy = 0.0;
            this.Vz = 0.0;
        }

        public void SetLinearAxisY()
        {
            this.Linear = true;
            this.Vx = 0.0;
            this.Vy = 1.0;
            this.Vz = 0.0;
        }

        public void SetLinearAxisZ()
        {
            this.Linear = true;
            this.Vx = 0.0;
            this.Vy = 0.0;
            this.Vz = 1.0;
        }

        public void SetRotaryAxisX()
        {
            this.Linear = false;
            this.Vx = 1.0;
            this.Vy = 0.0;
            this.Vz = 0.0;
        }

        public void SetRotaryAxisY()
        {
            this.Linear = false;
            this.Vx = 0.0;
            this.Vy = 1.0;
            this.Vz = 0.0;
        }

        public void SetRotaryAxisZ()
        {
            this.Linear = false;
            this.Vx = 0.0;
            this.Vy = 0.0;
            this.Vz = 1.0;
        }

        /// <summary>
        /// Without a range: ActVal / Kdiv + ZeroPos, so ActVal 1500, Kdiv 1000 and ZeroPos 10 give
        /// 11.5. With a range enabled, the scaled value is a fraction of Range above MinPos: 0.5
        /// with Range 200 and MinPos -100 gives 0, plus ZeroPos. The result is narrowed to float.
        /// </summary>
        public float GetPos()
        {
            if (IsFromVariable == false)
            {
                if (this.memRange.Enabled == false)
                {
                    return (float)((this.memAddress.ActVal / this.memAddress.Kdiv) + this.ZeroPos);
                }
                else
                {
                    return (float)((this.memAddress.ActVal / this.memAddress.Kdiv) * this.memRange.Range + this.memRange.MinPos + this.ZeroPos);
                }
            }
            else
            {
                return (float)(this.VariableValue + this.ZeroPos);
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The native axis is freed only on the disposing path.
            if (disposing != false)
            {
                removeFromMemory();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
