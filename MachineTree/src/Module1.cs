/*
 * Declares bindings into the native geomkernel library and adds small helpers around a per-solid
 * SessionPrimData block that lives in kernel-allocated memory. new_SessionPrimData allocates the
 * block with MwAllocate. AttachSessionPrimData stores a pointer to it in a session solid's
 * user-data property, and GetSessionPrimData reads that pointer back. DeleteSessionPrimData clears
 * the property before freeing the block. Inside the block, fixed byte offsets hold a tagged
 * material value and three 3-double vectors (move start, current and running total), which
 * BeginMove, UpdateMove, EndMove, ApplyMove and ResetMove use to track drags of the solid across
 * several calls. TerminateKernel unregisters the thread and then terminates the kernel; Pow and
 * sqrt are plain math helpers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Static and unsafe because every binding and helper works on raw kernel pointers; the class holds
/// no state of its own, and all per-solid state lives in the SessionPrimData blocks it is handed.
/// </summary>
internal static unsafe class Module1
{
	/// <summary>
	/// SetMaterial writes a material pointer at byte 4 of the block.
	/// </summary>
	private const int MaterialOffset = 4;
	/// <summary>
	/// Byte offset of the tag half of the tagged material value; SetMaterial writes the tag 11
	/// here.
	/// </summary>
	private const int MaterialDataTypeOffset = 8;
	/// <summary>
	/// Byte offset of the value half of the tagged material value; SetMaterial writes the material
	/// pointer here as well as at MaterialOffset.
	/// </summary>
	private const int MaterialDataValueOffset = 16;
	/// <summary>
	/// The three move vectors are each three doubles (24 bytes) and sit back to back: start at
	/// 104..127, current at 128..151 and total at 152..175. A SessionPrimData must therefore span
	/// at least 176 bytes for the move helpers to stay inside it.
	/// </summary>
	private const int MoveStartOffset = 104;
	/// <summary>
	/// Vector written by BeginMove, UpdateMove and EndMove while a move is in progress; EndMove
	/// clears it to zero.
	/// </summary>
	private const int MoveCurrentOffset = 128;
	/// <summary>
	/// Running sum of finished moves; EndMove adds to it, ResetMove zeroes it, and ApplyMove adds
	/// it to a position.
	/// </summary>
	private const int MoveTotalOffset = 152;

	/// <summary>
	/// Every binding below follows this pattern. DllImport binds the entry point of the same name
	/// in the native geomkernel library. PreserveSig hands back the native return value unchanged
	/// instead of turning it into an exception. SuppressUnmanagedCodeSecurity skips the runtime's
	/// security stack walk on each call. Many bindings return a uint status, which
	/// GetSessionPrimData treats as failure when it is nonzero; the others return kernel pointers
	/// that the caller keeps.
	/// </summary>
	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    internal static extern uint MwSystemInitialise();

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    internal static extern uint MwSystemStart();

	/// <summary>
	/// TerminateKernel calls this only after MwThreadUnregister, so the calling thread is
	/// unregistered before the system it was registered with goes away.
	/// </summary>
	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    internal static extern uint MwSystemTerminate();

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    internal static extern uint MwThreadRegister();

	/// <summary>
	/// Called first in TerminateKernel, ahead of MwSystemTerminate.
	/// </summary>
	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    internal static extern uint MwThreadUnregister();

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiClashGetProperty(void* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidGetAxes(_LtSessionPrim* p0, double* p1, double* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionRemovePrim(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiPrimitiveSetSolidTransform(_prim* p0, void* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViAssemblyGetParent(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _LtSessionPrim* LiViSolidGetNextInAssembly(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidSetEnabled(_LtSessionPrim* p0, int p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViAssemblyRemoveSolid(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViAssemblyGetBounds(void* p0, double* p1, int p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiPrimitiveGetSolidProperty(_prim* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwPrimitiveDestroy(_prim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTransformDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _LtSessionPrim* LiViAssemblyGetFirstSolid(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViSolidGetAssembly(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiPrimitiveCopySolidTransform(_prim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidGetPosition(_LtSessionPrim* p0, double* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTransformRotateMatrix(void* p0, double* p1, double* p2, double* p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViToolSelect(_LtSessionPrim* p0, int p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTransformRotateAxisByDegrees(void* p0, double* p1, double* p2, double p3);

	/// <summary>
	/// GetSessionPrimData calls this with UserDataProperty and a stack-local _data, which the
	/// kernel fills before the local goes out of scope; any nonzero return there means no data is
	/// returned.
	/// </summary>
	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionPrimGetProperty(_LtSessionPrim* p0, uint p1, _data* p2);

	/// <summary>
	/// Used in this class to attach user data (AttachSessionPrimData), to clear it
	/// (DeleteSessionPrimData) and to restore a material (RestoreMaterial). The _data passed in
	/// each case is a stack local or a field of the block, and the return status is not checked in
	/// any of them.
	/// </summary>
	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionPrimSetProperty(_LtSessionPrim* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTransformTranslate(void* p0, double* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* MwTransformCreate();

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViAssemblySetParent(void* p0, void* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViMachineAxisDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTransformVector(float* p0, float* p1, void* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidSetAxes(_LtSessionPrim* p0, double* p1, double* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViRotaryAxisCreate(void* p0, _LtSessionPrim* p1, double* p2, double* p3, int p4, double p5, double p6, double p7);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViLinearAxisCreate(void* p0, _LtSessionPrim* p1, double* p2, double p3, double p4, double p5);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViMachineAxisSetValue(void* p0, double p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViAssemblyDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwPrimitiveSetMaterial(_prim* p0, _LtMaterial* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiPrimitiveSetVisualProperty(_prim* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwMaterialDestroy(_LtMaterial* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionPrimSetVisualProperty(_LtSessionPrim* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiMWViewportSetSessPrimProperty(void* p0, _LtSessionPrim* p1, uint p2, _data* p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiMWViewportGetSessPrimProperty(void* p0, _LtSessionPrim* p1, uint p2, _data* p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionPrimSetInteractType(_LtSessionPrim* p0, uint p1, uint p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiProfileCreate(double* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiProfileDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiProfileAddLine(void* p0, double* p1, int p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateRotatedSolid(void* p0, double* p1, double* p2, double p3, uint p4);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _LtSessionPrim* LiSessionAddPrim(void* p0, _prim* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateBoxSolid(double* p0, uint p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViAssemblyAddSolid(void* p0, _LtSessionPrim* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidSetPosition(_LtSessionPrim* p0, double* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidPairClash(_LtSessionPrim* p0, _LtSessionPrim* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwFileClose(_iobuf* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _iobuf* MwFileOpen(sbyte* p0, uint p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiMWUSolidCreateFromSTLFile(_iobuf* p0, int p1, uint p2, int p3, double p4, double p5);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveSolidRestore(_iobuf* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionPrimSave(_LtSessionPrim* p0, _iobuf* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidTranslate(_LtSessionPrim* p0, double* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiPrimitiveSetSolidType(_prim* p0, uint p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateBullNoseTool(double p0, double p1, double p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateBallEndTool(double p0, double p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreatePolygonTool(_prim* p0, uint p1, double p2, double p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViToolSetAxis(_LtSessionPrim* p0, double* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateTool(void* p0, uint p1, double p2, double p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateFlatEndTool(double p0, double p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViToolSetPosition(_LtSessionPrim* p0, double* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidSetFacetTolerance(_LtSessionPrim* p0, double p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTransformDoublePoint(double* p0, double* p1, void* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewZoom(_view_config* p0, double p1);

	/// <summary>
	/// new_SessionPrimData gets its blocks from here, sized by sizeof(SessionPrimData); blocks from
	/// here are released with MwDeallocate, not the managed allocator.
	/// </summary>
	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* MwAllocate(uint p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiTriangleSolidAddFace(_prim* p0, TriangleFace* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiLineStyleSetProperty(void* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiLineStyleCreate();

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewGetPinhole(_view_config* p0, float* p1, float* p2, float* p3, uint* p4, double* p5);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidGetNumParts(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiDrawableDestroy(_LtDrawable* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViPickedEntityListGetFirst(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSelfIntersectionListDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewSetPinhole(_view_config* p0, float* p1, float* p2, float* p3, uint p4, double p5);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* MwPrimitiveCopy(_prim* p0, _LtContents* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwMaterialSetColour(_LtMaterial* p0, float* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionGetProperty(void* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void LiBrVertexGetPosition(void* p0, double* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiLineStyleDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _LtMaterial* MwMaterialCreate(uint p0, uint p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateRenObjGroup(_pref* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateExtrudedSolid(void* p0, double* p1, double* p2, double* p3, double* p4, double p5, uint p6);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _view_config* MwViewCreate();

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiTriangleSolidEnd(_prim* p0, double p1, int p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreatePolycurve(uint p0, _data* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViAssemblyGetFirstChild(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSessionSetProperty(void* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _pref* MwPrimitiveReferenceCreate(_prim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViPerformCut(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTranslateDiagnosticTerminate();

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _LtSessionPrim* LiViEntityGetSessionPrim(void* p0, uint p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _image* LiImageCreateFromDrawable(_LtDrawable* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSOSolidStore(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewTrack(_view_config* p0, double p1, double p2, double p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiPolycurveAddLine(_prim* p0, _data* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiMWUSolidSaveToSTLFile(_iobuf* p0, int p1, _prim* p2, sbyte* p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiPolycurveGetFirstCurveSegment(_prim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViSolidPick(void* p0, double* p1, double* p2, uint p3, uint p4, double p5, uint p6);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiProfileClose(void* p0, uint p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwImageDestroy(_image* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewFit(_view_config* p0, float* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiDrawableProjectImageToWorld(_LtDrawable* p0, void* p1, int* p2, double* p3, double* p4);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSOSolidRemoveNoise(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSOEntityGetProperty(void* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViPickedEntityListDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewDestroy(_view_config* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiMWViewportDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewGetResolution(_view_config* p0, uint* p1, uint* p2, double* p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViRenderObjectSetPosition(_LtSessionPrim* p0, double* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwControlSet(uint p0, _data* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwMaterialGetProperty(_LtMaterial* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiDrawableSetProperty(_LtDrawable* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwPrimitiveReferenceDestroy(_pref* p0, int p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwImageWriteToFile(_image* p0, _iobuf* p1, sbyte* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewMove(_view_config* p0, double p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _pref* MwPrimitiveReferenceAppend(_pref* p0, _pref* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwControlGet(uint p0, _data* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiCurveSegmentSetProperty(void* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwShaderSetArg(_LtShader* p0, sbyte* p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern int LiPrimitiveGetSolidClosure(_prim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiProfileAddArc(void* p0, double* p1, double p2, int p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiClashListGet(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiRenObjGetNextInGroup(_prim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidSplit(_LtSessionPrim* p0, _LtSessionPrim** p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViSolidUnsplit(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSOSolidFixSelfIntersections(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiClashListDestroy(void* p0, int p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _LtDrawable* LiDrawableCreate(HWND__* p0, void* p1, uint p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSOSolidMakeConsistent(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViAssemblyGetNextChild(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViPickedEntityExpand(void* p0, void** p1, uint* p2, double* p3);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViMachineAxisMove(void* p0, double p1, int p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiClashListGetFirstClash(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwViewOrbit(_view_config* p0, double p1, double p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiSOSolidGetSelfIntersections(_LtSessionPrim* p0, int p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _LtShader* MwShaderCreate(uint p0, sbyte* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiSessionCreate(uint p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiCurveSegmentGetProperty(void* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTranslateDiagnosticInitialise(sbyte* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSOSolidPrepareSinglePrecision(_LtSessionPrim* p0, uint p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViPickDestroy(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiProfileSetTransform(void* p0, void* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveCreateTriangleSolid(uint p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiSOSolidGetBody(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiMWViewportCreate(void* p0, _view_config* p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiPrimitiveSolidExtract(_LtSessionPrim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViAssemblyCreate(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiViPickGetResult(void* p0, uint p1, _data* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiPolycurveEnd(_prim* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiClashGetNextClash(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiSelfIntersectionListGetFirst(void* p0);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiSOSolidClose(_LtSessionPrim* p0, uint p1);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void* LiViPickSolid(_LtSessionPrim* p0, double* p1, double* p2, uint p3, double p4, uint p5);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint LiDrawableRender(_LtDrawable* p0, void* p1, uint p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern uint MwTransformDoubleVector(double* p0, double* p1, void* p2);

	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern _prim* LiRenObjGroupGetFirstRenObj(_prim* p0);

	/// <summary>
	/// Releases blocks obtained from MwAllocate; both delete and DeleteSessionPrimData end with
	/// this call.
	/// </summary>
	[DllImport("geomkernel"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
	internal static extern void MwDeallocate(void* p0);

	/// <summary>
	/// Single-precision square root computed by widening to double for Math.Sqrt and narrowing the
	/// result. A negative input gives NaN, and 4f gives 2f.
	/// </summary>
	internal static float sqrt(float value)
	{
		return (float)Math.Sqrt(value);
	}

	/// <summary>
	/// Integer power by repeated squaring, taking about log2(|exponent|) multiplications instead of
	/// |exponent|. A negative exponent raises to its magnitude and returns the reciprocal at the
	/// end.
	/// </summary>
	internal static double Pow(double value, int exponent)
	{
		// Magnitude of the exponent as unsigned; its low bit at each step decides whether the
		// current square of value is multiplied in.
		uint remaining;
		if (exponent >= 0)
		{
			remaining = (uint)exponent;
		}
		else
		{
			// For int.MinValue, -exponent wraps back to int.MinValue, and the cast to uint still
			// yields 2147483648, the correct magnitude.
			remaining = (uint)(-exponent);
		}
		// Starting at 1 makes exponent 0 return 1: remaining is 0, no bit is set, the shift leaves
		// 0 and the loop breaks on its first pass.
		double result = 1d;
		// Example for 2^5 (binary 101). Bit 1 is set, so result=2; remaining=2 and value=4. Bit 0
		// is clear; remaining=1 and value=16. Bit 1 is set, so result=32; remaining=0 and the loop
		// breaks.
		while (true)
		{
			if ((remaining & 1u) != 0u)
			{
				result = result * value;
			}
			remaining = remaining >> 1;
			// The break comes before squaring so that no extra, unused square of value is computed
			// on the last bit (it could overflow to infinity for no reason).
			if (remaining == 0u)
			{
				break;
			}
			value = value * value;
		}
		// Negative exponents take the reciprocal: Pow(2, -2) computes 4 and returns 0.25. With
		// value 0 the double division gives positive infinity rather than throwing.
		if (exponent < 0)
		{
			return 1d / result;
		}
		return result;
	}

	/// <summary>
	/// Turns a byte offset into the block into a pointer to doubles, so that each move helper can
	/// index a stored 3-vector as v[0..2]. The offset is counted in bytes, not in doubles.
	/// </summary>
	private static double* Vector(SessionPrimData* data, int offset)
	{
		return (double*)((byte*)data + offset);
	}

	/// <summary>
	/// Stores the material in two places: as a bare pointer at MaterialOffset and as a tagged value
	/// (tag 11 at byte 8, pointer at byte 16). The tagged form is laid out like a _data, so it can
	/// be handed to property setters as is.
	/// </summary>
	internal static void SetMaterial(SessionPrimData* data, _LtMaterial* material)
	{
		*(_LtMaterial**)((byte*)data + MaterialOffset) = material;
		*(int*)((byte*)data + MaterialDataTypeOffset) = 11;
		*(_LtMaterial**)((byte*)data + MaterialDataValueOffset) = material;
	}

	/// <summary>
	/// Starts a move at pos. Start and current both become pos, so the in-progress offset (current
	/// minus start) is zero until UpdateMove or EndMove changes current. The total from earlier
	/// moves is left alone. Only pos[0..2] are read.
	/// </summary>
	internal static void BeginMove(SessionPrimData* data, double* pos)
	{
		double* start = Vector(data, MoveStartOffset);
		double* current = Vector(data, MoveCurrentOffset);
		for (int i = 0; i < 3; i++)
		{
			start[i] = pos[i];
		}
		for (int i = 0; i < 3; i++)
		{
			current[i] = pos[i];
		}
	}

	/// <summary>
	/// Records the latest position of the move in progress without touching start or total.
	/// Example: after BeginMove at (1,2,3), UpdateMove at (4,2,3) makes the in-progress offset
	/// (3,0,0).
	/// </summary>
	internal static void UpdateMove(SessionPrimData* data, double* pos)
	{
		double* current = Vector(data, MoveCurrentOffset);
		for (int i = 0; i < 3; i++)
		{
			current[i] = pos[i];
		}
	}

	/// <summary>
	/// Finishes a move. It sets current to pos, adds current minus start into total, and then
	/// zeroes start and current. A following ApplyMove therefore adds only the accumulated total.
	/// </summary>
	internal static void EndMove(SessionPrimData* data, double* pos)
	{
		double* start = Vector(data, MoveStartOffset);
		double* current = Vector(data, MoveCurrentOffset);
		double* total = Vector(data, MoveTotalOffset);
		for (int i = 0; i < 3; i++)
		{
			current[i] = pos[i];
		}
		// Example: start (1,2,3), end pos (5,2,3) and total (0,0,0) give a total of (4,0,0); a
		// second move of (0,1,0) would make it (4,1,0).
		for (int i = 0; i < 3; i++)
		{
			total[i] = current[i] - start[i] + total[i];
		}
		// Zeroing both keeps current minus start at zero after the move, so an ApplyMove between
		// moves neither adds this move a second time nor uses a stale start.
		for (int i = 0; i < 3; i++)
		{
			start[i] = 0d;
			current[i] = 0d;
		}
	}

	/// <summary>
	/// Offsets pos in place by the in-progress offset plus the finished total. Example: start
	/// (1,2,3), current (4,2,3) and total (10,0,0) turn pos (0,0,0) into (13,0,0). The block itself
	/// is not changed.
	/// </summary>
	internal static void ApplyMove(SessionPrimData* data, double* pos)
	{
		double* start = Vector(data, MoveStartOffset);
		double* current = Vector(data, MoveCurrentOffset);
		double* total = Vector(data, MoveTotalOffset);
		for (int i = 0; i < 3; i++)
		{
			pos[i] = current[i] - start[i] + total[i] + pos[i];
		}
	}

	/// <summary>
	/// Drops the accumulated total. Setting start to current also zeroes the offset of any move in
	/// progress, so a later ApplyMove leaves positions unchanged until the move helpers record new
	/// motion.
	/// </summary>
	internal static void ResetMove(SessionPrimData* data)
	{
		double* start = Vector(data, MoveStartOffset);
		double* current = Vector(data, MoveCurrentOffset);
		double* total = Vector(data, MoveTotalOffset);
		for (int i = 0; i < 3; i++)
		{
			total[i] = 0d;
		}
		for (int i = 0; i < 3; i++)
		{
			start[i] = current[i];
		}
	}

	/// <summary>
	/// Session prim property 1 holds the user-data pointer, property 2 the material.
	/// </summary>
	internal const uint UserDataProperty = 1;
	/// <summary>
	/// Used in this class only by RestoreMaterial.
	/// </summary>
	internal const uint MaterialProperty = 2;
	/// <summary>
	/// A new, zeroed SessionPrimData; AttachSessionPrimData attaches it to a session solid.
	/// </summary>
	internal static SessionPrimData* new_SessionPrimData()
	{
		// The block is sized from the managed SessionPrimData struct but lives in kernel memory.
		// The result is returned as is, with no null check, and the block must be freed with
		// MwDeallocate through delete or DeleteSessionPrimData.
		return (SessionPrimData*)MwAllocate((uint)sizeof(SessionPrimData));
	}
	/// <summary>
	/// Attaches the data to the solid as its user data, in place of the data it had before.
	/// </summary>
	internal static SessionPrimData* AttachSessionPrimData(SessionPrimData* data, _LtSessionPrim* solid)
	{
		// If the solid already has data, that block is detached and freed first, so the solid
		// never keeps a pointer to a block that is no longer its data.
		SessionPrimData* old = GetSessionPrimData(solid);
		if (old != null)
			DeleteSessionPrimData(old);
		// The back pointer lets DeleteSessionPrimData and RestoreMaterial reach the solid from the
		// block alone, without the caller passing it again.
		data->prim = solid;
		_data d = default(_data);
		// The tag 3 here matches the tag DeleteSessionPrimData writes when it clears the property,
		// so attach and detach use the same value kind.
		d.type = 3;
		d.p = data;
		// The status is not checked, and data is returned whatever happens, so callers can chain
		// new_SessionPrimData straight into this call.
		LiSessionPrimSetProperty(solid, UserDataProperty, &d);
		return data;
	}
	/// <summary>
	/// Frees the block and does nothing else. Unlike DeleteSessionPrimData, it leaves the solid's
	/// user-data property as it is, so DeleteSessionPrimData is the call for a block that is still
	/// attached.
	/// </summary>
	internal static void delete(SessionPrimData* data)
	{
		MwDeallocate(data);
	}
	/// <summary>
	/// The SessionPrimData attached to a session solid, or null.
	/// </summary>
	internal static SessionPrimData* GetSessionPrimData(void* solid)
	{
		// The local starts zeroed so that its pointer field is null unless the kernel fills it in.
		_data d = default(_data);
		// A null solid returns null before the kernel is called. A nonzero status from the get
		// call also yields null, so callers see a single "no data" result for both cases.
		if (solid == null || LiSessionPrimGetProperty((_LtSessionPrim*)solid, UserDataProperty, &d) != 0)
			return null;
		// The property value is read back as the pointer that AttachSessionPrimData stored in the
		// p field.
		return (SessionPrimData*)d.p;
	}
	/// <summary>
	/// Detaches the data from its solid and frees it; null is left alone.
	/// </summary>
	internal static void DeleteSessionPrimData(SessionPrimData* data)
	{
		// A null block is ignored, so AttachSessionPrimData and other callers can pass the result
		// of GetSessionPrimData without checking it first.
		if (data == null)
			return;
		// A default _data tagged 3 has a null p, so the set call below leaves the solid's
		// user-data pointer null rather than removing the property.
		_data d = default(_data);
		d.type = 3;
		// A block that was never attached has a null prim and is only freed. An attached one is
		// first detached, so the property never points at freed memory.
		if (data->prim != null)
			LiSessionPrimSetProperty(data->prim, UserDataProperty, &d);
		// Freeing comes last because the solid is reached through data->prim, which must still be
		// readable for the detach step.
		MwDeallocate(data);
	}
	/// <summary>
	/// Gives the solid its own material back (the tagged value at 8) after a clash coloured it.
	/// </summary>
	internal static void RestoreMaterial(SessionPrimData* data)
	{
		// A block with no solid is skipped. The data pointer itself is not checked for null, so
		// callers must pass a real block. The address of the block's own materialData field is
		// passed, so the kernel reads the tagged value straight from kernel-allocated memory.
		if (data->prim != null)
			LiSessionPrimSetProperty(data->prim, MaterialProperty, &data->materialData);
	}
	/// <summary>
	/// Ends the kernel that the engine's constructor started.
	/// </summary>
	internal static void TerminateKernel()
	{
		// The thread is unregistered before the system is terminated. Reversing the two would call
		// into a kernel that has already shut down.
		MwThreadUnregister();
		MwSystemTerminate();
	}
	/// <summary>
	/// The body is empty, so status, code, module_id, nargs and args are all ignored and the method
	/// returns without any effect.
	/// </summary>
	internal static void DiagnosticHandler(uint status, uint code, uint module_id, uint nargs, _data* args)
	{
	}
}
