/*
 * Models the objects of a machining simulation: tools, stock and other runtime objects. Each wraps
 * a native solid made through Module1, adds it to a session, and can attach it to a viewer
 * assembly. A shared base class holds the position, rotation, collision settings and the runtime
 * size and position bindings. Objects are built with Create, rebuilt by Update (release, re-read
 * sizes, create again), and freed through Dispose, which calls the virtual Destroy. MCHTree reads
 * an indented configuration file into a tree of MCHTreeNode and owns the named materials.
 * IdObject, LinkedObject and ShowHideButton hold per-node bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using XSimMem;


/// <summary>
/// Base for every simulated object that owns a native primitive (Solid) and its session instance
/// (SessionSolid). Subclasses override Destroy to release both; Dispose(true) reaches that override
/// through Destroy.
/// </summary>
public unsafe class RuntimeBaseObject : IDisposable
{
    /// <summary>
    /// Monitor object handed to CommonFunctions.ReleaseGraphicSolid whenever a subclass releases
    /// its solid.
    /// </summary>
    public object ViewLock;

    /// <summary>
    /// Creates native per-prim data and attaches it to SessionSolid, so SessionSolid must already
    /// be set. It copies the material and collision settings onto the data and returns it for the
    /// subclass to adjust further. Material must not be null, because its Material member is read.
    /// </summary>
    protected SessionPrimData* SetInteractType()
    {
        SessionPrimData* r = null;
        var creat = Module1.new_SessionPrimData();
        try
        {
            if (creat != null)
                r = Module1.AttachSessionPrimData(creat, SessionSolid);
        }
        catch
        {
            // Only when attaching throws is the unattached data deleted here before the exception
            // is rethrown; once attached, the data is freed later through DeleteSessionPrimData in
            // the subclasses' destroy methods.
            Module1.delete(creat);
            throw;
        }
        Module1.SetMaterial(r, Material.Material);
        r->group1 = CollisionGroup1;
        r->group2 = CollisionGroup2;
        r->hidden = HiddenNoCollision;
        return r;
    }
    /// <summary>
    /// A ClashTollerance of zero or less leaves the solid's soft clash tolerance untouched, as does
    /// a missing session solid.
    /// </summary>
    protected void SetClashTollerance()
    {
        var s = SessionSolid;
        if (s != null && ClashTollerance > 0)
            CommonFunctions.SetSoftClashTollerance(s,ClashTollerance);
    }
    /// <summary>
    /// Sets the defaults shared by all subclasses. The relative Tollerance starts at 0.01, but the
    /// Tool constructor resets it to 0 so its radius-based default applies.
    /// </summary>
    public RuntimeBaseObject(object view_lock)
    {
        ViewLock = view_lock;
        ID = 0;
        Solid = null;
        SessionSolid = null;
        DummySolid = null;
        Assembly = null;
        this.ParentAssembly = null;
        Material = null;
        Visible = true;
        Tollerance = 0.01;
        Oz = 0;
        Oy = 0;
        Ox = 0;
        Pz = 0;
        Py = 0;
        Px = 0;
        UseAdditionalRotations = false;
        Rz = 0;
        Ry = 0;
        Rx = 0;
        NoRotOz = 0;
        UseParentCenter = false;
        ParentDirAndPos = false;
        RuntimePosition.Clear();
        RuntimeSizes.Clear();
        CollisionGroup1 = 0;
        CollisionGroup2 = 0;
        HiddenNoCollision = false;
        ClashTollerance = 0;
        Locked = false;
    }
    /// <summary>
    /// The runtime sizes count as defined unless the size binding reports itself disabled;
    /// Tool.SetVisible uses this to choose between rebuilding the solid and just detaching it.
    /// </summary>
    public bool IsRuntimeDefined()
    {
        return RuntimeSizes.IsDisabled() == false;
    }
    /// <summary>
    /// Empty hook; each subclass override releases its own session solid before calling this.
    /// </summary>
    public virtual void Destroy()
    {
    }
    public int ID;
    /// <summary>
    /// Solid is the standalone primitive, SessionSolid its instance added to the session, and
    /// DummySolid a separate session prim whose prim data is reset on update and from which
    /// positions are restored.
    /// </summary>
    public _prim* Solid;
    public _LtSessionPrim* SessionSolid;
    public _LtSessionPrim* DummySolid;
    public void* Assembly;
    public void* ParentAssembly;
    public NodeMaterial Material;
    public bool UseParentCenter;
    public bool ParentDirAndPos;
    public bool Visible;
    /// <summary>
    /// For tools a value above zero is multiplied by Radius to give the facet tolerance; see
    /// Tool.UpdateNewToolProperties.
    /// </summary>
    public double Tollerance;
    public double Ox;
    public double Oy;
    public double Oz;
    public double Px;
    public double Py;
    public double Pz;
    public bool UseAdditionalRotations;
    public double Rx;
    public double Ry;
    public double Rz;
    public double NoRotOx;
    public double NoRotOy;
    public double NoRotOz;
    public int CollisionGroup1;
    public int CollisionGroup2;
    public bool HiddenNoCollision;
    public double ClashTollerance;
    /// <summary>
    /// Bindings whose GetValues calls overwrite the position (Px, Py, Pz) and the size fields when
    /// the subclasses re-read them before a rebuild.
    /// </summary>
    public MemoryAddressVector3 RuntimePosition;
    public MemoryAddressVector3 RuntimeSizes;
    /// <summary>
    /// Raised while a stock solid is being saved to or loaded from a file, and lowered again once
    /// that work is done.
    /// </summary>
    public bool Locked;
    /// <summary>
    /// Records the assembly's current parent at the moment of assignment; IsRuntimeLinked later
    /// compares against this stored parent.
    /// </summary>
    public void SetAssembly(void* assembly)
    {
        Assembly = assembly;
        if (assembly != null)
            ParentAssembly = Module1.LiViAssemblyGetParent(assembly);
        else
            ParentAssembly = null;
    }
    /// <summary>
    /// True when the assembly's parent now differs from the one recorded by SetAssembly, meaning it
    /// has been moved under another parent since then. Without an assembly the result is false.
    /// </summary>
    protected bool IsRuntimeLinked()
    {
        var its = Assembly;
        if (its != null)
            return Module1.LiViAssemblyGetParent(its) != ParentAssembly;
        return false;
    }
    /// <summary>
    /// Only a manual dispose runs Destroy and so touches native resources.
    /// </summary>
    protected virtual void Dispose(bool ManualDispose)
    {
        if (ManualDispose == true)
            Destroy();
    }
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}
/// <summary>
/// BallendTool and BullnoseTool (the BALLEND_TOOL and BULLNOSE_TOOL nodes) are Ball and Bull.
/// </summary>
public enum ToolType
{
    Flat,
    Ball,
    Bull,
    RevolutionBody,
    BallendTool = Ball,
    BullnoseTool = Bull
}
public unsafe partial class Tool : RuntimeBaseObject
{
    /// <summary>
    /// When set, it is applied to the session solid as the tool's cutting material after each
    /// build.
    /// </summary>
    public NodeMaterial CutMaterial;
    public ToolType Type;
    public double Radius;
    public double Length;
    public void* Profile;
    public bool RevertZ;
    /// <summary>
    /// Marks the tool's prim data as keepHidden, then sets interact types 2 and 4 to mode 5 when
    /// both collision groups are zero, or to mode 3 when either group is set.
    /// </summary>
    private void SetInteractType()
    {
        base.SetInteractType()->keepHidden = 1;
        if (CollisionGroup1 == 0 && CollisionGroup2 == 0)
        {
            Module1.LiSessionPrimSetInteractType(SessionSolid, 2, 5);
            Module1.LiSessionPrimSetInteractType(SessionSolid, 4, 5);
        }
        else
        {
            Module1.LiSessionPrimSetInteractType(SessionSolid, 2, 3);
            Module1.LiSessionPrimSetInteractType(SessionSolid, 4, 3);
        }
    }
    /// <summary>
    /// Applies the cut material and, on request, a facet tolerance, then the interaction setup;
    /// Create calls it right after adding the solid to the session.
    /// </summary>
    private void UpdateNewToolProperties(bool setTollerance)
    {
        var c = CutMaterial;
        if (c != null)
            c.SetToolCutMaterial(SessionSolid);
        if (setTollerance == true)
        {
            double tol;
            // Examples: with Tollerance 0.05 and Radius 10 the tolerance is 0.5; with Tollerance 0
            // it is 10 * 0.1 = 1.0 for Radius 10, and 60 * 0.01 = 0.6 for Radius 60, since 50 is
            // the switch point.
            if (Tollerance > 0)
                tol = Radius * Tollerance;
            else if (Radius < 50)
                tol = Radius * 0.1;
            else
                tol = Radius * 0.01;
            Module1.LiViSolidSetFacetTolerance(SessionSolid, tol);
        }
        SetInteractType();
    }
    /// <summary>
    /// Only the Z size can shift a tool: a negative prefix on Z moves the reference point back by
    /// the full Length along the tool's Z direction.
    /// </summary>
    private void PerformPositionAlignment(double* position, double* vx, double* vy, double* vz)
    {
        if (RuntimeSizes.Z.NegPrefix)
            CommonFunctions.MoveDoublePointOnDoubleVector(position, vz, -Length);
    }
    /// <summary>
    /// Tollerance is reset to 0 here so the facet tolerance falls back to the radius-based rule
    /// unless a value is assigned later.
    /// </summary>
    public Tool(object view_lock)
        :
        base(view_lock)
    {
        try
        {
            Type = ToolType.Flat;
            Radius = 0;
            Length = 0;
            Profile = null;
            RevertZ = false;
            Tollerance = 0;
            CutMaterial = null;
        }
        catch
        {
            Dispose(true);
            throw;
        }
    }
    /// <summary>
    /// Builds a revolution-body tool from Profile and consumes it: the profile is destroyed and
    /// cleared even when no solid results, so a second call returns false. This path applies no
    /// facet tolerance. When visible, the result is that of restoring the position and direction
    /// from the dummy solid.
    /// </summary>
    public bool CreateFromProfile(void* session)
    {
        if (Profile != null)
        {
            Type = ToolType.RevolutionBody;
            Solid = Module1.LiPrimitiveCreateTool(Profile, 0, 0, 0);
            Module1.LiProfileDestroy(Profile);
            Profile = null;
            if (Solid != null)
            {
                var m = Material;
                if (m != null)
                    m.SetSolidMaterial(Solid);
                var r = Module1.LiSessionAddPrim(session, Solid);
                SessionSolid = r;
                m = CutMaterial;
                if (m != null)
                    m.SetToolCutMaterial(r);
                SetInteractType();
                if (Visible)
                    return RestorePositionAndDirectionFromDummy(true, true, RevertZ);
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Nothing is built unless Length and Radius are both positive and the tool is visible. The
    /// switch has no case for RevolutionBody, so that type leaves Solid as it was; such tools come
    /// from CreateFromProfile.
    /// </summary>
    public void Create(void* viewport, void* session)
    {
        if (Length > 0 && Radius > 0 && Visible)
        {
            switch (Type)
            {
                case ToolType.Flat:
                    Solid = Module1.LiPrimitiveCreateFlatEndTool(Length, Radius);
                    break;
                case ToolType.Ball:
                    Solid = Module1.LiPrimitiveCreateBallEndTool(Length, Radius);
                    break;
                case ToolType.Bull:
                    // The bull-nose corner radius is a quarter of the tool radius; Radius 8 gives
                    // a corner of 2.
                    Solid = Module1.LiPrimitiveCreateBullNoseTool(Length, Radius, Radius * 0.25);
                    break;
            }
            var m = Material;
            if (m != null)
                m.SetSolidMaterial(Solid);
            SessionSolid = Module1.LiSessionAddPrim(session, Solid);
            UpdateNewToolProperties(true);
            Module1.LiViToolSelect(SessionSolid, 1);
            // With ParentDirAndPos the placement comes from the dummy solid; otherwise the tool is
            // positioned itself and added to its assembly, if it has one.
            if (ParentDirAndPos == true)
                RestorePositionAndDirectionFromDummy(true, true, false);
            else
            {
                SetPosition();
                var its = Assembly;
                if (its != null)
                    Module1.LiViAssemblyAddSolid(its, SessionSolid);
            }
        }
    }
    /// <summary>
    /// Frees the prim data first, then releases the solid. The assembly is passed only while
    /// Visible, because hiding a tool that has no runtime sizes already removes its solid from the
    /// assembly.
    /// </summary>
    public void DestroyTool()
    {
        void* pm;
        var ss = SessionSolid;
        if (ss != null)
            Module1.DeleteSessionPrimData(Module1.GetSessionPrimData(ss));
        if (Visible)
            pm = Assembly;
        else
            pm = null;
        CommonFunctions.ReleaseGraphicSolid(ViewLock, ref SessionSolid, ref Solid, pm);
    }
    public override void Destroy()
    {
        DestroyTool();
        base.Destroy();
    }
    /// <summary>
    /// The size binding is read as diameter, an unused Y and Length. The current values are passed
    /// in, so Radius 5 enters as x = 10, and the x that comes back is halved into Radius.
    /// </summary>
    public void GetDynamicSize()
    {
        double x = Radius * 2, y = 0;
        RuntimeSizes.GetValues(ref x, ref y, ref Length);
        Radius = x * 0.5;
    }
    public void GetDynamicPosition()
    {
        RuntimePosition.GetValues(ref Px, ref Py, ref Pz);
    }
    /// <summary>
    /// A full rebuild: the old solid is released before the new sizes are read, then Create builds
    /// it again only if the new sizes are positive and the tool is visible.
    /// </summary>
    public void Update(void* viewport, void* session)
    {
        DestroyTool();
        GetDynamicSize();
        Create(viewport, session);
    }
    /// <summary>
    /// Acts only when visibility actually changes. Tools with runtime sizes are destroyed when
    /// hidden and rebuilt when shown; others keep their solid, which is detached from the assembly
    /// and deselected, then placed again from the dummy when shown.
    /// </summary>
    public void SetVisible(void* viewport, void* session, bool visible)
    {
        if (Visible == true && visible == false)
        {
            var s = SessionSolid;
            if (s != null)
                Module1.DeleteSessionPrimData(Module1.GetSessionPrimData(s));
            if (IsRuntimeDefined())
                DestroyTool();
            else
            {
                var t = SessionSolid;
                if (t != null)
                {
                    if (Assembly != null)
                    {
                        Module1.LiViAssemblyRemoveSolid(t);
                    }
                    Module1.LiViToolSelect(SessionSolid, 0);
                }
            }
            // Set only now, so DestroyTool above still takes the solid out of its assembly.
            Visible = false;
        }
        else if (Visible == false && visible == true)
        {
            Visible = true;
            if (IsRuntimeDefined())
            {
                GetDynamicSize();
                Create(viewport, session);
            }
            else
                if (SessionSolid != null)
                    RestorePositionAndDirectionFromDummy(false, false, false);
        }
    }
}
public unsafe partial class Stock : RuntimeBaseObject
{
    /// <summary>
    /// Box sizes per axis; the C flags make that axis centred on the position during alignment.
    /// </summary>
    public double Dx, Dy, Dz;
    public bool Cx, Cy, Cz, IsCylinder;
    public bool RepositionOnUpdate;
    public MemoryAddress Reload;
    public MemoryAddress RapidCollisions;
    public bool CheckSplit;
    public bool RemoveChip;
    public double RemoveChipMaxPercent;
    /// <summary>
    /// Sets itype 1 on the prim data, then sets interact types 2 and 1 to mode 5 without collision
    /// groups, or to mode 3 with either group set.
    /// </summary>
    private void SetInteractType()
    {
        base.SetInteractType()->itype = 1;
        if (CollisionGroup1 == 0 && CollisionGroup2 == 0)
        {
            Module1.LiSessionPrimSetInteractType(SessionSolid, 2, 5);
            Module1.LiSessionPrimSetInteractType(SessionSolid, 1, 5);
        }
        else 
        {
            Module1.LiSessionPrimSetInteractType(SessionSolid, 2, 3);
            Module1.LiSessionPrimSetInteractType(SessionSolid, 1, 3);
        }
    }
    /// <summary>
    /// Shifts the reference point per axis. A centred axis, or a size given with a percent prefix,
    /// moves back by half the size; otherwise a negative prefix moves back by the full size.
    /// Example: Dx 100 with Cx set moves -50 along vx; Dx 100 with only a negative prefix moves
    /// -100.
    /// </summary>
    private void PerformPositionAlignment(double* position, double* vx, double* vy, double* vz)
    {
        if (Cx == false && RuntimeSizes.X.PercentPrefix == false)
        {
            if (RuntimeSizes.X.NegPrefix)
                CommonFunctions.MoveDoublePointOnDoubleVector(position, vx, -Dx);
        }
        else
            CommonFunctions.MoveDoublePointOnDoubleVector(position, vx, Dx * -0.5);
        if (Cy == false && RuntimeSizes.Y.PercentPrefix == false)
        {
            if (RuntimeSizes.Y.NegPrefix)
                CommonFunctions.MoveDoublePointOnDoubleVector(position, vy, -Dy);
        }
        else
            CommonFunctions.MoveDoublePointOnDoubleVector(position, vy, Dy * -0.5);
        if (Cz == false && RuntimeSizes.Z.PercentPrefix == false)
        {
            if (RuntimeSizes.Z.NegPrefix)
                CommonFunctions.MoveDoublePointOnDoubleVector(position, vz, -Dz);
        }
        else
            CommonFunctions.MoveDoublePointOnDoubleVector(position, vz, Dz * -0.5);
    }
    /// <summary>
    /// RepositionOnUpdate defaults to true, so updates reset the dummy solid's move unless this is
    /// turned off.
    /// </summary>
    public Stock(object view_lock)
        :
        base(view_lock)
    {
        try
        {
            Reload.Clear();
            Dz = 0;
            Dy = 0;
            Dx = 0;
            Cz = false;
            Cy = false;
            Cx = false;
            IsCylinder = false;
            RepositionOnUpdate = true;
            CheckSplit = false;
            RemoveChip = false;
            RemoveChipMaxPercent = 0.0;
            RapidCollisions.Clear();
        }
        catch
        {
            Dispose(true);
            throw;
        }
    }
    /// <summary>
    /// Copies identity, material, assembly links, the dummy solid and the chip settings. Sizes,
    /// position and the Solid and SessionSolid pointers are not copied, so the target still needs
    /// its own solid.
    /// </summary>
    public void CopyPropsFrom(Stock stock)
    {
        ID = stock.ID;
        Material = stock.Material;
        Assembly = stock.Assembly;
        ParentAssembly = stock.ParentAssembly;
        DummySolid = stock.DummySolid;
        CheckSplit = stock.CheckSplit;
        RemoveChip = stock.RemoveChip;
        RemoveChipMaxPercent = stock.RemoveChipMaxPercent;
    }
    /// <summary>
    /// Adopts an already restored primitive as this stock's solid, adds it to the session, applies
    /// the solid properties and attaches it to Assembly, which must be set. Returns false only for
    /// a null primitive.
    /// </summary>
    public bool RestoreFromMW(void* session, _prim* prim)
    {
        if (prim != null)
        {
            Solid = prim;
            var m = Material;
            if (m != null)
                m.SetSolidMaterial(prim);
            SessionSolid = Module1.LiSessionAddPrim(session, Solid);
            UpdateNewSolidProperties();
            Module1.LiViAssemblyAddSolid(Assembly, SessionSolid);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Same release order as the other objects: prim data first, then the graphic solid together
    /// with its assembly.
    /// </summary>
    public void DestroyStock()
    {
        var s = SessionSolid;
        if (s != null)
            Module1.DeleteSessionPrimData(Module1.GetSessionPrimData(s));
        CommonFunctions.ReleaseGraphicSolid(ViewLock, ref SessionSolid, ref Solid, Assembly);
    }
    public override void Destroy()
    {
        DestroyStock();
        base.Destroy();
    }
    public void GetDynamicSize()
    {
        RuntimeSizes.GetValues(ref Dx, ref Dy, ref Dz);
    }
    public void GetDynamicPosition()
    {
        RuntimePosition.GetValues(ref Px, ref Py, ref Pz);
    }
    /// <summary>
    /// The first half of Update: it resets the dummy's move when repositioning is enabled and frees
    /// the solid, but builds nothing new; LoadFromMWFile uses it before loading a replacement.
    /// </summary>
    public void ReleaseToUpdate()
    {
        if (RepositionOnUpdate == true)
        {
            var s = Module1.GetSessionPrimData(DummySolid);
            if (s != null)
                Module1.ResetMove(s);
        }
        DestroyStock();
    }
    /// <summary>
    /// Visibility is read first, then the old solid is released before the sizes are re-read, so
    /// Create always works from fresh Dx, Dy and Dz.
    /// </summary>
    public void Update(void* viewport, void* session)
    {
        GetVisibility(viewport);
        if (RepositionOnUpdate == true)
        {
            var s = Module1.GetSessionPrimData(DummySolid);
            if (s != null)
                Module1.ResetMove(s);
        }
        DestroyStock();
        RuntimeSizes.GetValues(ref Dx, ref Dy, ref Dz);
        Create(viewport, session);
    }
    public void UpdatePosition()
    {
        SetPosition();
    }
    /// <summary>
    /// Returns true only when a session solid exists and the file could be opened; the ANSI copy of
    /// the name is freed in both cases.
    /// </summary>
    public bool SaveToMWFile(string filename)
    {
        if (SessionSolid != null)
        {
            Locked = true;
            IntPtr file = Marshal.StringToHGlobalAnsi(filename);
            _iobuf* mw;
            mw = Module1.MwFileOpen((sbyte*)file, 2);
            if (mw != null)
            {
                Module1.LiSessionPrimSave(SessionSolid, mw);
                Module1.MwFileClose(mw);
            }
            Marshal.FreeHGlobal(file);
            Locked = false;
            return mw != null;
        }
        return false;
    }

    /// <summary>
    /// The view lock is held only while the old solid is released and while the restored one is
    /// placed; the file itself is read outside the lock. Without an assembly nothing happens and
    /// false is returned.
    /// </summary>
    public bool LoadFromMWFile(string filename, void* session, object view_lock)
    {
        if (Assembly != null)
        {
            Locked = true;
            System.Threading.Monitor.Enter(view_lock);
            try
            {
                ReleaseToUpdate();
            }
            finally
            {
                System.Threading.Monitor.Exit(view_lock);
            }
            // The old solid is already released when the file is missing, unreadable or holds no
            // solid, so a failed load leaves the stock empty and returns false.
            if (File.Exists(filename) == true)
            {
                IntPtr file = Marshal.StringToHGlobalAnsi(filename);
                _iobuf* mw;
                _prim* slid = null;
                mw = Module1.MwFileOpen((sbyte*)file, 1);
                if (mw != null)
                {
                    slid = Module1.LiPrimitiveSolidRestore(mw);
                    if (slid != null)
                    {
                        System.Threading.Monitor.Enter(view_lock);
                        try
                        {
                            RestoreFromMW(session, slid);
                            UpdatePosition();
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(view_lock);
                        }
                    }
                    Module1.MwFileClose(mw);
                }
                Marshal.FreeHGlobal(file);
                Locked = false;
                return slid != null;
            }
            else
                Locked = false;
        }
        return false;
    }
}
public unsafe partial class RuntimeObject : RuntimeBaseObject
{
    /// <summary>
    /// Box sizes as in Stock; IsCylinder changes how GetDynamicSize reads them.
    /// </summary>
    public double Dx;
    public double Dy;
    public double Dz;
    public bool Cx;
    public bool Cy;
    public bool Cz;
    public bool IsCylinder;
    public double MPosX;
    public double MPosY;
    public double MPosZ;
    public double MRotX;
    public double MRotY;
    public double MRotZ;
    public bool RepositionOnUpdate;
    public MemoryAddress Reload;
    /// <summary>
    /// Applied to the position right after it is read from runtime memory in GetDynamicPosition.
    /// </summary>
    public MemoryRangeVector3 PositionRanges;
    /// <summary>
    /// Without collision groups the object becomes passive, both in the session and in its prim
    /// data; with either group set, interact types 1, 4 and 2 are set to mode 3.
    /// </summary>
    private void SetInteractType()
    {
        var sp = base.SetInteractType();
        if (CollisionGroup1 == 0 && CollisionGroup2 == 0)
        {
            CommonFunctions.SetSessionPrimePassiveMode(SessionSolid, true);
            sp->passive = 1;
        }
        else
        {
            Module1.LiSessionPrimSetInteractType(SessionSolid, 1, 3);
            Module1.LiSessionPrimSetInteractType(SessionSolid, 4, 3);
            Module1.LiSessionPrimSetInteractType(SessionSolid, 2, 3);
        }
    }
    /// <summary>
    /// Runs after the solid joins the session: edge colour from the material, then the clash
    /// tolerance, then the interaction setup, which needs SessionSolid already set.
    /// </summary>
    private void UpdateNewSolidProperties()
    {
        var m = Material;
        if (m != null)
            m.SetSessionSolidEdgesColour(SessionSolid);
        SetClashTollerance();
        SetInteractType();
    }
    public RuntimeObject(object view_lock)
        :
        base(view_lock)
    {
        try
        {
            Reload.Clear();
            PositionRanges.Clear();
            Dz = 0;
            Dy = 0;
            Dx = 0;
            Cz = false;
            Cy = false;
            Cx = false;
            MPosZ = 0;
            MPosY = 0;
            MPosX = 0;
            MRotZ = 0;
            MRotY = 0;
            MRotX = 0;
            IsCylinder = false;
            RepositionOnUpdate = true;
        }
        catch
        {
            Dispose(true);
            throw;
        }
    }

    /// <summary>
    /// Uses the same per-axis rules as Stock: centred or percent-sized axes move back by half the
    /// size, and axes with a negative prefix move back by the full size.
    /// </summary>
    private void PerformPositionAlignment(double* position, double* vx, double* vy, double* vz)
    {
        if (Cx == false && RuntimeSizes.X.PercentPrefix == false)
        {
            if (RuntimeSizes.X.NegPrefix)
                CommonFunctions.MoveDoublePointOnDoubleVector(position, vx, -Dx);
        }
        else
            CommonFunctions.MoveDoublePointOnDoubleVector(position, vx, Dx * -0.5);
        if (Cy == false && RuntimeSizes.Y.PercentPrefix == false)
        {
            if (RuntimeSizes.Y.NegPrefix)
                CommonFunctions.MoveDoublePointOnDoubleVector(position, vy, -Dy);
        }
        else
            CommonFunctions.MoveDoublePointOnDoubleVector(position, vy, Dy * -0.5);
        if (Cz == false && RuntimeSizes.Z.PercentPrefix == false)
        {
            if (RuntimeSizes.Z.NegPrefix)
                CommonFunctions.MoveDoublePointOnDoubleVector(position, vz, -Dz);
        }
        else
            CommonFunctions.MoveDoublePointOnDoubleVector(position, vz, Dz * -0.5);
    }
    public void DestroyObject()
    {
        var s = SessionSolid;
        if (s != null)
            Module1.DeleteSessionPrimData(Module1.GetSessionPrimData(s));
        CommonFunctions.ReleaseGraphicSolid(ViewLock, ref SessionSolid, ref Solid, Assembly);
    }
    public override void Destroy()
    {
        DestroyObject();
        base.Destroy();
    }
    /// <summary>
    /// IsCylinder is passed to the size binding, so a cylinder's sizes may be read differently from
    /// a box's.
    /// </summary>
    public void GetDynamicSize()
    {
        RuntimeSizes.GetValues(ref Dx, ref Dy, ref Dz, IsCylinder);
    }
    /// <summary>
    /// The raw runtime position is passed through PositionRanges before it is used.
    /// </summary>
    public void GetDynamicPosition()
    {
        RuntimePosition.GetValues(ref Px, ref Py, ref Pz);
        PositionRanges.Apply(ref Px, ref Py, ref Pz);
    }
    public void ReleaseToUpdate()
    {
        if (RepositionOnUpdate == true)
        {
            var s = Module1.GetSessionPrimData(DummySolid);
            if (s != null)
                Module1.ResetMove(s);
        }
        DestroyObject();
    }
    /// <summary>
    /// Same sequence as Stock.Update: read visibility, reset the dummy's move if enabled, release,
    /// re-read sizes, then create.
    /// </summary>
    public void Update(void* viewport, void* session)
    {
        GetVisibility(viewport);
        if (RepositionOnUpdate == true)
        {
            var s = Module1.GetSessionPrimData(DummySolid);
            if (s != null)
                Module1.ResetMove(s);
        }
        DestroyObject();
        RuntimeSizes.GetValues(ref Dx, ref Dy, ref Dz, IsCylinder);
        Create(viewport, session);
    }
    public void UpdatePosition()
    {
        SetPosition();
    }
}

/// <summary>
/// Per-node bookkeeping that gathers the tools, head, no-cut tools and holders found for one tree
/// node, together with its stock and fixture data.
/// </summary>
public unsafe class IdObject : IDisposable
{
    public IdObject()
    {
        Node = null;
        HolderNode = null;
        NoCutNode = null;
        IsTool = false;
        IsToolOnToolChanger = false;
        IsStock = false;
        IsDevice = false;
        StockArea = 0;
        Tools = new List<Tool>();
        Head = null;
        NoCutTools = new List<RuntimeObject>();
        ToolHolders = new List<RuntimeObject>();
        memAddress.Clear();
        FixToolNr = 0;
        FixHolderNr = 0;
        HasToCreateFix = false;
    }
    public MCHTreeNode Node;
    public MCHTreeNode HolderNode;
    public MCHTreeNode NoCutNode;
    public bool IsTool;
    public bool IsToolOnToolChanger;
    public bool IsStock;
    public bool IsDevice;
    public int StockArea;
    public List<Tool> Tools;
    public RuntimeObject Head;
    public List<RuntimeObject> NoCutTools;
    public List<RuntimeObject> ToolHolders;
    public MemoryAddress memAddress;
    public int FixToolNr;
    public int FixHolderNr;
    public bool HasToCreateFix;

    /// <summary>
    /// An entry counts as a fixture when either the tool number or the holder number is positive.
    /// </summary>
    public bool IsFix()
    {
        return FixToolNr > 0 || FixHolderNr > 0;
    }
    protected virtual void Dispose(bool ManualDispose)
    {
        if (ManualDispose == true)
        {
            if (ToolHolders is IDisposable) ((IDisposable)ToolHolders).Dispose();
            if (NoCutTools is IDisposable) ((IDisposable)NoCutTools).Dispose();
            if (Tools is IDisposable) ((IDisposable)Tools).Dispose();
        }
    }
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}
/// <summary>
/// Holds an assembly together with its original parent and its alternate parent, so it can be moved
/// between the two.
/// </summary>
public unsafe class LinkedObject
{
    public LinkedObject()
    {
        Assembly = null;
        OriginalParentAssembly = null;
        NewParentAssembly = null;
        memAddress.Clear();
    }
    public void* Assembly;
    public void* OriginalParentAssembly;
    public void* NewParentAssembly;
    public MemoryAddress memAddress;
    /// <summary>
    /// Linked, the assembly moves under NewParentAssembly and follows it; released, it goes back
    /// under OriginalParentAssembly.
    /// </summary>
    public void SetLink(bool link)
    {
        if (Assembly != null)
            Module1.LiViAssemblySetParent(Assembly, link ? NewParentAssembly : OriginalParentAssembly);
    }
}
namespace MachineTree
{
    /// <summary>
    /// Owns the configuration tree and the named materials; disposing it frees every material, then
    /// the root node.
    /// </summary>
    public unsafe class MCHTree : System.IDisposable
    {
        private MCHTreeNode lastAddedNode;
        private object ViewLock;
        public MCHTree(object view_lock)
        {
            ViewLock = view_lock;
            // The root has no parent and starts as the last added node, so the first parsed line
            // becomes one of its children or siblings depending on its level.
            var rt = new MCHTreeNode(view_lock, null, "ROOTNODE");
            this.Root = rt;
            lastAddedNode = rt;
            this.Materials = new Dictionary<string, NodeMaterial>();
            this.ClashMaterial = new NodeMaterial(null, 0);
        }

        /// <summary>
        /// Builds the tree from lines in file order. It first walks up from the last added node
        /// while the requested level is below that node's level. An equal level adds a sibling, and
        /// a deeper level adds a child. For levels 0, 1, 2, 1 the fourth line becomes a sibling of
        /// the second.
        /// </summary>
        private void AddNodeAtLevel(int level, string line)
        {
            var t = lastAddedNode;
            // Skipping this climb would attach a shallower line beneath the deepest node seen so
            // far.
            if (level < t.Level)
            {
                var p = t;
                do
                {
                    p = p.Parent;
                    lastAddedNode = p;
                }
                while (level < lastAddedNode.Level);
            }
            var n = lastAddedNode;
            var nl = n.Level;
            if (level == nl)
            {
                var nn = new MCHTreeNode(ViewLock, n.Parent, line);
                lastAddedNode.Parent.Nodes.Add(nn);
                lastAddedNode = nn;
            }
            else if (level > nl)
            {
                var nn = new MCHTreeNode(ViewLock, n, line);
                lastAddedNode.Nodes.Add(nn);
                lastAddedNode = nn;
            }
        }

        public void ReplaceCopyFromCommand()
        {
            ReplaceCopyFromCommand(Root);
        }
        /// <summary>
        /// Resolves COPY_FROM recursively over the whole tree. Only the CYL entry of the named
        /// source node is copied in, and the command stays in place when nothing was added.
        /// </summary>
        private void ReplaceCopyFromCommand(MCHTreeNode node)
        {
            string copyFrom = null;
            if (node.Cfg.TryGetValue("COPY_FROM", ref copyFrom))
            {
                var findNode = Root.FindNodeWithName(copyFrom);
                if (findNode != null)
                {
                    var cnt = node.Cfg.Count;
                    string nval = copyFrom; 
                    if(findNode.Cfg.TryGetValue("CYL", ref nval))
                    {
                        node.Cfg.Add("CYL", nval);
                    }
                    // The count grows only when the copy above added an entry, so COPY_FROM is
                    // removed only after CYL was actually taken over.
                    if (node.Cfg.Count != cnt)
                        node.Cfg.Remove("COPY_FROM");
                }
            }
            foreach (var n in node.Nodes)
                ReplaceCopyFromCommand(n);
        }

        /// <summary>
        /// Reads the file line by line, dropping trailing whitespace; a missing file leaves the
        /// tree unchanged, and the reader is closed even if parsing throws.
        /// </summary>
        public void LoadFromCfg(string filename)
        {
            if (File.Exists(filename) == true)
            {
                StreamReader reader = null;
                try
                {
                    reader = new StreamReader(filename);
                    while (reader.EndOfStream == false)
                    {
                        var sentence = reader.ReadLine().TrimEnd();
                        // Two leading whitespace characters make one level, rounded down: four
                        // spaces give level 2, three give level 1.
                        int spaces = (sentence.Length - sentence.Trim().Length) / 2;
                        AddNodeAtLevel(spaces, sentence.Trim());
                    }
                    
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
            }
        }
        /// <summary>
        /// Deep-copies a subtree under owner by rebuilding each node from its configuration string
        /// and then recursing into its children.
        /// </summary>
        public void AddNodesToNode(MCHTreeNode owner, MCHTreeNode node)
        {
            var tnode = new MCHTreeNode(ViewLock, owner, node.Cfg.GetAsString());
            owner.Nodes.Add(tnode);
            foreach (var n in node.Nodes)
                AddNodesToNode(tnode, n);
        }
        public MCHTreeNode GetNodeWithName(string name)
        {
            return Root.GetNodeWithName(name);
        }
        public MCHTreeNode FindNodeWithName(string name)
        {
            return Root.FindNodeWithName(name);
        }
        public MCHTreeNode Root;
        public Dictionary<string, NodeMaterial> Materials;
        /// <summary>
        /// Returns the native material registered under the name, or null when the name is unknown.
        /// </summary>
        public _LtMaterial* GetMaterial(string col)
        {
            NodeMaterial mat = null;
            if (Materials.TryGetValue(col, out mat))
                return mat.Material;
            return null;
        }
        public NodeMaterial ClashMaterial;
        /// <summary>
        /// Empties the material map one entry at a time, taking the first key each pass and
        /// disposing its material, until the map is empty, and then disposes the root node.
        /// </summary>
        private void Cleanup()
        {
            string key = null;
            //dispose all materials
            ClashMaterial.Material = null;
            if (ClashMaterial != null)
                ClashMaterial.Dispose();
            NodeMaterial mat = null;
            if (Materials.Count > 0)
            {
                do
                {
                    foreach (var k in Materials.Keys)
                    {
                        key = k;
                        break;
                    }
                    if (Materials.TryGetValue(key, out mat))
                    {
                        Materials.Remove(key);
                        if (mat != null) mat.Dispose();
                    }
                } while (Materials.Count > 0);
            }
            if (Materials is IDisposable)
                ((IDisposable)Materials).Dispose();
            //dispose the tree
            if (Root != null)
                Root.Dispose();
        }
        protected virtual void Dispose(bool ManualDispose)
        {
            if (ManualDispose == true)
                Cleanup();
        }
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
/// <summary>
/// Plain record of an assembly, its display name, its visibility and its memory address.
/// </summary>
public unsafe class ShowHideButton
{
    public ShowHideButton()
    {
        Assembly = null;
        Visible = true;
        Name = null;
        memAddress.Clear();
    }
    public void* Assembly;
    public bool Visible;
    public string Name;
    public MemoryAddress memAddress;
}
