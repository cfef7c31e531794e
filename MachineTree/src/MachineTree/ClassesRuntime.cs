using System;

/// <summary>
/// The class's own alignment of a placed object (PerformPositionAlignment).
/// </summary>
internal unsafe delegate void PositionAligner(double* position, double* vx, double* vy, double* vz);

/// <summary>
/// What Tool, Stock and RuntimeObject share to build, place and show their solids.
/// </summary>
internal static unsafe class RuntimeSolid
{
    /// <summary>
    /// Places the object's solid in the world frame of its dummy solid (the assembly's frame without
    /// one): from the centre of the parent's first solid that is no dummy, fixture or clamp when
    /// UseParentCenter, Px..Pz and Ox..Oz along the dummy's axes, turned by Rx..Rz about the dummy's
    /// X, then Y, then Z axis, the no-rotation offsets along the world axes, then the class's own
    /// alignment and the dummy's moves.
    /// </summary>
    public static void Place(RuntimeBaseObject o, PositionAligner align)
    {
        var s = o.SessionSolid;
        if (s == null)
            return;
        double* pos = stackalloc double[3];
        double* vx = stackalloc double[3];
        double* vy = stackalloc double[3];
        double* vz = stackalloc double[3];
        GetReferenceFrame(o, pos, vx, vy, vz);
        if (o.UseParentCenter && o.ParentAssembly != null)
        {
            var ps = CommonFunctions.GetFixtureSolidFromAssembly(o.ParentAssembly);
            if (ps != null)
                CommonFunctions.GetSessionSolidCenter(ps, pos);
        }
        MoveAndTurn(o, pos, vx, vy, vz, o.Px + o.Ox, o.Py + o.Oy, o.Pz + o.Oz);
        pos[0] += o.NoRotOx;
        pos[1] += o.NoRotOy;
        pos[2] += o.NoRotOz;
        align(pos, vx, vy, vz);
        var d = Module1.GetSessionPrimData(o.DummySolid);
        if (d != null)
            Module1.ApplyMove(d, pos);
        CommonFunctions.SetSessionSolidWorldAxesAndPosition(s, o.Assembly, vx, vz, pos);
    }
    /// <summary>
    /// The dummy solid's world frame, or the frame of the object's assembly when there is no dummy
    /// in it (a stock swapped to another holder leaves its dummy behind).
    /// </summary>
    public static void GetReferenceFrame(RuntimeBaseObject o, double* pos, double* vx, double* vy, double* vz)
    {
        if (Module1.LiViSolidGetAssembly(o.DummySolid) != o.Assembly || !CommonFunctions.GetSessionSolidAxesAndPosition(o.DummySolid, vx, vy, vz, pos))
            CommonFunctions.GetAssemblyAxesAndPosition(o.SessionSolid, o.Assembly, vx, vy, vz, pos);
    }
    /// <summary>
    /// Moves pos by x, y and z along the frame's axes, then turns the frame by the object's
    /// Rx..Rz.
    /// </summary>
    public static void MoveAndTurn(RuntimeBaseObject o, double* pos, double* vx, double* vy, double* vz, double x, double y, double z)
    {
        CommonFunctions.MoveDoublePointOnDoubleVector(pos, vx, x);
        CommonFunctions.MoveDoublePointOnDoubleVector(pos, vy, y);
        CommonFunctions.MoveDoublePointOnDoubleVector(pos, vz, z);
        RotateFrame(vx, vy, vz, o.Rx, o.Ry, o.Rz);
    }
    /// <summary>
    /// Turns the frame by rx, ry and rz degrees about its own first X, Y and Z axes, in that order,
    /// as RotateSolid turns a solid about the axes of its coordinates.
    /// </summary>
    private static void RotateFrame(double* vx, double* vy, double* vz, double rx, double ry, double rz)
    {
        double* a = stackalloc double[9];
        for (int i = 0; i < 3; i++)
        {
            a[i] = vx[i];
            a[3 + i] = vy[i];
            a[6 + i] = vz[i];
        }
        for (int k = 0; k < 3; k++)
        {
            double r = (k == 0) ? rx : (k == 1) ? ry : rz;
            CommonFunctions.RotateVectorAroundAxis(vx, a + k * 3, r);
            CommonFunctions.RotateVectorAroundAxis(vy, a + k * 3, r);
            CommonFunctions.RotateVectorAroundAxis(vz, a + k * 3, r);
        }
    }
    /// <summary>
    /// Adds the object's Solid to the session in the object's material, sets the new solid's
    /// properties, attaches it to the object's assembly, places it, and hides it when the object
    /// is hidden.
    /// </summary>
    public static void AddToSession(RuntimeBaseObject o, void* viewport, void* session, Action set_properties, Action place)
    {
        var m = o.Material;
        if (m != null)
            m.SetSolidMaterial(o.Solid);
        o.SessionSolid = Module1.LiSessionAddPrim(session, o.Solid);
        set_properties();
        if (o.Assembly != null)
            Module1.LiViAssemblyAddSolid(o.Assembly, o.SessionSolid);
        place();
        if (!o.Visible)
            SetVisible(viewport, o.SessionSolid, false);
    }
    /// <summary>
    /// A box from the origin to (dx, dy, dz), or a cylinder of diameter dx and height dz standing on
    /// the same base, so the alignment rules treat both alike. Zero sizes give no solid.
    /// </summary>
    public static _prim* CreateBoxOrCylinder(double dx, double dy, double dz, bool cylinder)
    {
        double* p = stackalloc double[6];
        if (dx <= 0 || dz <= 0 || (dy <= 0 && !cylinder))
            return null;
        if (!cylinder)
        {
            p[0] = p[1] = p[2] = 0.0;
            p[3] = dx;
            p[4] = dy;
            p[5] = dz;
            return Module1.LiPrimitiveCreateBoxSolid(p, 0);
        }
        double r = dx * 0.5;
        p[0] = p[1] = 0.0;
        var profile = Module1.LiProfileCreate(p);
        p[0] = r;
        Module1.LiProfileAddLine(profile, p, 0);
        p[1] = dz;
        Module1.LiProfileAddLine(profile, p, 0);
        p[0] = 0.0;
        Module1.LiProfileAddLine(profile, p, 0);
        Module1.LiProfileClose(profile, 0);
        // Revolved about the Z axis through (r, r, 0).
        p[0] = p[1] = r;
        p[2] = 0.0;
        p[3] = p[4] = 0.0;
        p[5] = 1.0;
        var res = Module1.LiPrimitiveCreateRotatedSolid(profile, p, p + 3, 360.0, 0);
        Module1.LiProfileDestroy(profile);
        return res;
    }
    /// <summary>
    /// Viewport property 1 is the solid's visibility.
    /// </summary>
    public static void SetVisible(void* viewport, _LtSessionPrim* solid, bool visible)
    {
        _data d = default(_data);
        d.type = 1;
        d.i = visible ? 1 : 0;
        if (solid != null)
            Module1.LiMWViewportSetSessPrimProperty(viewport, solid, 1, &d);
    }
    /// <summary>
    /// Leaves visible as it is when there is no solid or the kernel cannot tell.
    /// </summary>
    public static void GetVisible(void* viewport, _LtSessionPrim* solid, ref bool visible)
    {
        _data d = default(_data);
        if (solid != null && Module1.LiMWViewportGetSessPrimProperty(viewport, solid, 1, &d) == 0)
            visible = d.i != 0;
    }
}

public unsafe partial class Tool
{
    public void SetPosition()
    {
        GetDynamicPosition();
        RuntimeSolid.Place(this, PerformPositionAlignment);
    }
    /// <summary>
    /// Takes the dummy's position and/or direction (Z reverted on request), with Ox..Oz along its
    /// axes and turned by Rx..Rz as RuntimeSolid.Place does, then attaches the tool to its
    /// assembly again and selects it. False when there is no tool solid.
    /// </summary>
    public bool RestorePositionAndDirectionFromDummy(bool position, bool direction, bool revert_z)
    {
        var s = SessionSolid;
        if (s == null)
            return false;
        if (position || direction)
        {
            double* pos = stackalloc double[3];
            double* vx = stackalloc double[3];
            double* vy = stackalloc double[3];
            double* vz = stackalloc double[3];
            double* cur = stackalloc double[9];
            Module1.LiViSolidGetPosition(s, cur);
            Module1.LiViSolidGetAxes(s, cur + 3, cur + 6);
            RuntimeSolid.GetReferenceFrame(this, pos, vx, vy, vz);
            RuntimeSolid.MoveAndTurn(this, pos, vx, vy, vz, Ox, Oy, Oz);
            for (int i = 0; i < 3; i++)
            {
                if (revert_z)
                    vz[i] = -vz[i];
                if (!position)
                    pos[i] = cur[i];
                if (!direction)
                {
                    vx[i] = cur[3 + i];
                    vz[i] = cur[6 + i];
                }
            }
            CommonFunctions.SetSessionSolidWorldAxesAndPosition(s, Assembly, vx, vz, pos);
        }
        if (Assembly != null && Module1.LiViSolidGetAssembly(s) == null)
            Module1.LiViAssemblyAddSolid(Assembly, s);
        // SetVisible(false) freed the tool's data; a shown tool clashes again.
        if (Module1.GetSessionPrimData(s) == null)
            SetInteractType();
        Module1.LiViToolSelect(s, 1);
        return true;
    }
    /// <summary>
    /// Takes over a solid already in the tool's assembly (a loaded model) as the tool, in place, or
    /// placed on its dummy as a tool built there when ParentDirAndPos.
    /// </summary>
    public bool CreateFromSolid(void* session)
    {
        var s = CommonFunctions.GetFixtureSolidFromAssembly(Assembly);
        if (s == null)
            return false;
        SessionSolid = s;
        Solid = CommonFunctions.GetPrimFromSessionSolid(s);
        UpdateNewToolProperties(false);
        return RestorePositionAndDirectionFromDummy(ParentDirAndPos, ParentDirAndPos, false);
    }
}

public unsafe partial class Stock
{
    private void UpdateNewSolidProperties()
    {
        var m = Material;
        if (m != null)
            m.SetSessionSolidEdgesColour(SessionSolid);
        SetClashTollerance();
        SetInteractType();
    }
    public void SetPosition()
    {
        GetDynamicPosition();
        RuntimeSolid.Place(this, PerformPositionAlignment);
    }
    public void Create(void* viewport, void* session)
    {
        Solid = RuntimeSolid.CreateBoxOrCylinder(Dx, Dy, Dz, IsCylinder);
        if (Solid == null)
            return;
        RuntimeSolid.AddToSession(this, viewport, session, UpdateNewSolidProperties, SetPosition);
    }
    /// <summary>
    /// Takes over the given solid (the one LoadStocksFromSTL has just added), else the first one
    /// already in the stock's assembly, as the stock, in its material. False when there is none.
    /// </summary>
    public bool CreateFromSolid(void* viewport, void* session, _LtSessionPrim* solid = null)
    {
        var s = solid != null ? solid : CommonFunctions.GetFixtureSolidFromAssembly(Assembly);
        if (s == null)
            return false;
        SessionSolid = s;
        Solid = CommonFunctions.GetPrimFromSessionSolid(s);
        var m = Material;
        if (m != null && m.Material != null)
        {
            _data d = default(_data);
            d.type = 11;
            d.p = m.Material;
            Module1.LiSessionPrimSetProperty(s, Module1.MaterialProperty, &d);
        }
        UpdateNewSolidProperties();
        if (!Visible)
            RuntimeSolid.SetVisible(viewport, s, false);
        return true;
    }
    /// <summary>
    /// A part split off parent_solid (its mesh in world placement) becomes this stock's solid, in
    /// the parent's assembly and where it was in the world.
    /// </summary>
    public void CreateFromPrim(void* viewport, void* session, _prim* prim, _LtSessionPrim* parent_solid)
    {
        if (prim == null)
            return;
        RuntimeSolid.GetVisible(viewport, parent_solid, ref Visible);
        Solid = prim;
        RuntimeSolid.AddToSession(this, viewport, session, UpdateNewSolidProperties, SetWorldFrame);
    }
    /// <summary>
    /// Gives the solid the world's axes and origin.
    /// </summary>
    private void SetWorldFrame()
    {
        double* f = stackalloc double[9];
        for (int i = 0; i < 9; i++)
            f[i] = (i == 3 || i == 8) ? 1.0 : 0.0;
        CommonFunctions.SetSessionSolidWorldAxesAndPosition(SessionSolid, Assembly, f + 3, f + 6, f);
    }
    public void GetVisibility(void* viewport)
    {
        RuntimeSolid.GetVisible(viewport, SessionSolid, ref Visible);
    }
    /// <summary>
    /// Shows the stock again.
    /// </summary>
    public void SetVisibility(void* viewport)
    {
        Visible = true;
        RuntimeSolid.SetVisible(viewport, SessionSolid, true);
    }
}

public unsafe partial class RuntimeObject
{
    public void SetPosition()
    {
        GetDynamicPosition();
        RuntimeSolid.Place(this, PerformPositionAlignment);
    }
    /// <summary>
    /// The box or cylinder is first turned by MRotX..MRotZ and moved by MPosX..MPosZ in its own
    /// frame. A hidden object is built hidden.
    /// </summary>
    public void Create(void* viewport, void* session)
    {
        Solid = RuntimeSolid.CreateBoxOrCylinder(Dx, Dy, Dz, IsCylinder);
        if (Solid == null)
            return;
        CommonFunctions.RotateSolid(Solid, MRotX, MRotY, MRotZ);
        CommonFunctions.MoveSolid(Solid, MPosX, MPosY, MPosZ);
        RuntimeSolid.AddToSession(this, viewport, session, UpdateNewSolidProperties, SetPosition);
    }
    public void GetVisibility(void* viewport)
    {
        RuntimeSolid.GetVisible(viewport, SessionSolid, ref Visible);
    }
}
