using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

public unsafe class ObjectTests
{
    // A machine loaded from cfg lines as a host loads one, with a zeroed memory image handed in.
    static XSimGph.MWEngine Load(byte[] mem, params string[] cfg)
    {
        var e = new XSimGph.MWEngine(IntPtr.Zero);
        var f = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
        File.WriteAllLines(f, cfg);
        e.DefineDefaultColours();
        e.LoadMachineTreeFromCfg(f);
        e.CheckUnassignedAxes();
        e.ProcessAfterLoadCommands();
        e.CreateMachineAxes();
        e.MemoryManager.ReadMemory = mem;
        File.Delete(f);
        return e;
    }

    static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static double[] Position(_LtSessionPrim* s)
    {
        var p = new double[3];
        fixed (double* d = p)
            Module1.LiViSolidGetPosition(s, d);
        return p;
    }

    // The world box of a solid whose axes are the world's.
    static double[] Box(_LtSessionPrim* s)
    {
        var b = new double[6];
        fixed (double* d = b)
            CommonFunctions.GetSolidBounds(CommonFunctions.GetPrimFromSessionSolid(s), d);
        var p = Position(s);
        for (int i = 0; i < 6; i++)
            b[i] += p[i % 3];
        return b;
    }

    static double[] WorldBox(_LtSessionPrim* s)
    {
        var b = new double[6];
        _prim* p = Module1.LiPrimitiveSolidExtract(s);
        fixed (double* d = b)
            CommonFunctions.GetSolidBounds(p, d);
        Module1.MwPrimitiveDestroy(p);
        return b;
    }

    static bool Visible(XSimGph.MWEngine e, _LtSessionPrim* s)
    {
        _data d = default(_data);
        Module1.LiMWViewportGetSessPrimProperty(Pointer.Unbox(Field<object>(e, "Viewport")), s, 1, &d);
        return d.i != 0;
    }

    [Fact]
    public void A_PLC_R_axis_moves_the_solids_of_its_node()
    {
        var mem = new byte[16];
        var e = Load(mem, "X,PLC_R=D0/PX/1000", "  BLOCK,PLC_SX=10,PLC_SY=20,PLC_SZ=30,OFSX+=5");
        e.DoSimulation();
        var ro = Field<List<RuntimeObject>>(e, "RuntimeObjects")[0];
        Assert.Equal(new double[] { 5, 0, 0 }, Position(ro.SessionSolid));

        BitConverter.GetBytes(50000).CopyTo(mem, 0);
        e.DoSimulation();
        Assert.Equal(new double[] { 55, 0, 0 }, Position(ro.SessionSolid));
        e.Dispose();
    }

    [Fact]
    public void A_stock_is_rebuilt_on_a_new_size_and_only_moved_on_a_new_position()
    {
        var mem = new byte[16];
        var e = Load(mem, "ST,STOCK,PLC_SX=W0,PLC_SY=W2,PLC_SZ=W4,PLC_R=W6/PX");
        mem[0] = 100; mem[2] = 50; mem[4] = 20;
        e.DoSimulation();
        var st = Field<List<Stock>>(e, "Stocks")[0];
        Assert.Equal(new double[] { 0, 0, 0, 100, 50, 20 }, Box(st.SessionSolid));
        // A mark the kernel keeps on the solid: only a rebuilt solid loses it.
        _data d = default(_data);
        d.type = 2;
        d.d = 7;
        Module1.LiSessionPrimSetProperty(st.SessionSolid, 4, &d);

        mem[6] = 30;
        e.DoSimulation();
        Assert.Equal(new double[] { 30, 0, 0, 130, 50, 20 }, Box(st.SessionSolid));
        Module1.LiSessionPrimGetProperty(st.SessionSolid, 4, &d);
        Assert.Equal(7, d.d);

        mem[0] = 200;
        e.DoSimulation();
        Assert.Equal(new double[] { 30, 0, 0, 230, 50, 20 }, Box(st.SessionSolid));
        Module1.LiSessionPrimGetProperty(st.SessionSolid, 4, &d);
        Assert.Equal(0, d.d);
        e.Dispose();
    }

    [Fact]
    public void Runtime_boxes_and_cylinders_are_built_centred_and_stay_hidden_through_a_rebuild()
    {
        var mem = new byte[16];
        var e = Load(mem, "BOXO,BOX,PLC_SX=10,PLC_SY=20,PLC_SZ=30,PLC_V=B10,UPDATE=B12", "CYLO,CYL=40/50,PLC_V=B11",
            "FIXO,PLC_SX=10,PLC_SY=20,PLC_SZ=30,FIX_ROTZ=90,PLC_V=B13");
        mem[10] = mem[11] = 1;
        e.DoSimulation();
        var ros = Field<List<RuntimeObject>>(e, "RuntimeObjects");
        Assert.Equal(new double[] { -5, -10, 0, 5, 10, 30 }, Box(ros[0].SessionSolid));
        var cyl = Box(ros[1].SessionSolid);
        Assert.Equal(new double[] { -20, -20, 0, 20, 20, 50 }, cyl, new Near(1e-9));
        Assert.True(Visible(e, ros[0].SessionSolid));
        // A fixed rotation alone turns the object; an address that reads 0 hides it from the start.
        Assert.Equal(new double[] { -20, 0, 0, 0, 10, 30 }, WorldBox(ros[2].SessionSolid), new Near(1e-9));
        Assert.False(Visible(e, ros[2].SessionSolid));

        mem[10] = 0;
        e.DoSimulation();
        Assert.False(Visible(e, ros[0].SessionSolid));
        Assert.True(Visible(e, ros[1].SessionSolid));

        mem[12] = 1;
        e.DoSimulation();
        Assert.False(ros[0].Visible);
        Assert.False(Visible(e, ros[0].SessionSolid));
        e.Dispose();
    }

    [Fact]
    public void A_PLC_L_link_carries_its_node_with_the_new_parent_until_released()
    {
        var mem = new byte[32];
        var e = Load(mem, "A", "  PART,PLC_SX=1,PLC_SY=1,PLC_SZ=1,PLC_L=B20/B", "B,PLC_R=D0/PX");
        BitConverter.GetBytes(10).CopyTo(mem, 0);
        e.DoSimulation();
        var part = Field<List<RuntimeObject>>(e, "RuntimeObjects")[0].SessionSolid;
        Assert.Equal(0, Position(part)[0]);

        mem[20] = 1;
        e.DoSimulation();
        Assert.Equal(10, Position(part)[0]);

        mem[20] = 0;
        e.DoSimulation();
        Assert.Equal(0, Position(part)[0]);
        e.Dispose();
    }

    [Fact]
    public void Colours_are_one_hex_number_and_points_move_by_a_distance_along_a_direction()
    {
        int r = 0, g = 0, b = 0;
        CommonFunctions.HexStringToRGB("FF8000", ref r, ref g, ref b);
        Assert.Equal(new[] { 255, 128, 0 }, new[] { r, g, b });
        CommonFunctions.HexStringToRGB("FF", ref r, ref g, ref b);
        Assert.Equal(new[] { 0, 0, 255 }, new[] { r, g, b });

        double* p = stackalloc double[] { 1, 1, 1 };
        double* v = stackalloc double[] { 0, 0, 2 };
        CommonFunctions.MoveDoublePointOnDoubleVector(p, v, 3);
        Assert.Equal(new double[] { 1, 1, 4 }, new[] { p[0], p[1], p[2] });
        v[2] = 0;
        CommonFunctions.MoveDoublePointOnDoubleVector(p, v, 3);
        Assert.Equal(4, p[2]);
    }

    [Fact]
    public void Offsets_come_from_the_plus_keys_and_vectors_turn_with_the_rotations()
    {
        var cfg = new MachineConfiguration();
        cfg.Create("N,OFSX+=1.5,OFSZ+=-2,OFSX=7,ADD_ROT_Z=45,FIX_ROTZ=45");
        double x = 9, y = 9, z = 9;
        Assert.True(cfg.GetOffsetValues(ref x, ref y, ref z, true, false));
        Assert.Equal(new[] { 1.5, 9, -2 }, new[] { x, y, z });
        cfg.GetOffsetValues(ref x, ref y, ref z, true, true);
        Assert.Equal(8.5, x);

        cfg.CalculateVectorsFromRotations();
        double[] vx = new double[3], vy = new double[3];
        cfg.SplitVectorValues(cfg.GetValue("VECTORX"), ref vx[0], ref vx[1], ref vx[2]);
        cfg.SplitVectorValues(cfg.GetValue("VECTORY"), ref vy[0], ref vy[1], ref vy[2]);
        Assert.Equal(new double[] { 0, 1, 0 }, vx, new Near(1e-12));
        Assert.Equal(new double[] { -1, 0, 0 }, vy, new Near(1e-12));
        cfg.SplitVectorValues(cfg.GetValue("VECTORZ"), ref vx[0], ref vx[1], ref vx[2]);
        Assert.Equal(new double[] { 0, 0, 1 }, vx, new Near(1e-12));

        var none = new MachineConfiguration();
        none.Create("N,VECTORX=1/0/0");
        none.CalculateVectorsFromRotations();
        Assert.False(none.ContainsKey("VECTORY"));
    }

    class Near : IEqualityComparer<double>
    {
        readonly double tol;
        public Near(double tol) { this.tol = tol; }
        public bool Equals(double a, double b) { return Math.Abs(a - b) <= tol; }
        public int GetHashCode(double a) { return 0; }
    }
}
