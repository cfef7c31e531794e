using System.Runtime.InteropServices;

// Handle types of the native geometry and rendering kernel declared in Module1. The kernel owns
// them; the managed side only passes their pointers on.
public struct _LtSessionPrim { }
public struct _prim { }
public struct _view_config { }
public struct _LtMaterial { }
public struct _iobuf { }
public struct _LtDrawable { }
public struct _pref { }
public struct _image { }
public struct _LtShader { }
public struct _LtContents { }
public struct HWND__ { }

/// <summary>
/// A tagged value passed to and from the kernel: the type at 0 and an 8-byte payload at 8
/// (1 int, 2 double, 3 pointer, 4 pointer to three floats, 11 material pointer).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public unsafe struct _data
{
	[FieldOffset(0)] public int type;
	[FieldOffset(8)] public int i;
	[FieldOffset(8)] public double d;
	[FieldOffset(8)] public void* p;
}

/// <summary>
/// One facet of a triangle solid: the x, y, z of its three corners.
/// </summary>
public unsafe struct TriangleFace
{
	public fixed double Points[9];
}

/// <summary>
/// The project's own data of a session solid, in unmanaged memory and attached to the solid as
/// its user data. The offsets of the material (4, 8, 16) and of the move vectors (104, 128, 152)
/// are the ones Module1 writes through; group1/group2 and collGrp[0]/collGrp[1] are one value.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 176)]
public unsafe struct SessionPrimData
{
	[FieldOffset(8)] public _data materialData;
	[FieldOffset(24)] public _LtSessionPrim* prim;
	[FieldOffset(32)] public int dummy;
	[FieldOffset(36)] public int fixture;
	[FieldOffset(40)] public int clamp;
	[FieldOffset(44)] public int collidable;
	[FieldOffset(48)] public int group1;
	[FieldOffset(52)] public int group2;
	[FieldOffset(48)] public fixed int collGrp[2];
	[FieldOffset(56)] public bool hidden;
	[FieldOffset(57)] public sbyte keepHidden;
	[FieldOffset(58)] public sbyte itype;
	[FieldOffset(59)] public sbyte passive;
}
