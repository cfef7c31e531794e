/*
 * These tests drive runtime objects through an engine loaded from machine configuration text. Each
 * DoSimulation reads ReadMemory and moves, rebuilds, hides or relinks the session solids. The
 * Position and Visible helpers inspect the result, and engine internals are reached by reflection
 * through EngineTests.Field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

public unsafe class ObjectTests
{
    /// <summary>
    /// Position pins a managed array so that the native call can write the three coordinates into
    /// it.
    /// </summary>
    static double[] Position(_LtSessionPrim* s)
    {
        var p = new double[3];
        fixed (double* d = p)
            Module1.LiViSolidGetPosition(s, d);
        return p;
    }

    static bool Visible(XSimGph.MWEngine e, _LtSessionPrim* s)
    {
        _data d = default(_data);
        // The engine's private Viewport field holds a boxed pointer. Property 1 of the prim is
        // read from it, and a nonzero int counts as visible.
        Module1.LiMWViewportGetSessPrimProperty(Pointer.Unbox(EngineTests.Field<object>(e, "Viewport")), s, 1, &d);
        return d.i != 0;
    }

    [Fact]
    public void A_PLC_R_axis_moves_the_solids_of_its_node()
    {
        // D0 divided by 1000 drives X, and OFSX+=5 places the block at 5 to start. Later, 50000 /
        // 1000 adds 50, giving 55.
        var e = EngineTests.Load("X,PLC_R=D0/PX/1000\n  BLOCK,PLC_SX=10,PLC_SY=20,PLC_SZ=30,OFSX+=5\n");
        var mem = e.MemoryManager.ReadMemory;
        e.DoSimulation();
        var ro = EngineTests.Field<List<RuntimeObject>>(e, "RuntimeObjects")[0];
        Assert.Equal(new double[] { 5, 0, 0 }, Position(ro.SessionSolid));

        BitConverter.GetBytes(50000).CopyTo(mem, 0);
        e.DoSimulation();
        Assert.Equal(new double[] { 55, 0, 0 }, Position(ro.SessionSolid));
        e.Dispose();
    }

    [Fact]
    public void A_stock_is_rebuilt_on_a_new_size_and_only_moved_on_a_new_position()
    {
        var e = EngineTests.Load("ST,STOCK,PLC_SX=W0,PLC_SY=W2,PLC_SZ=W4,PLC_R=W6/PX\n");
        var mem = e.MemoryManager.ReadMemory;
        // Bounds are listed as the minimum corner and then the maximum, so W0, W2 and W4 become
        // the 100 × 50 × 20 box.
        mem[0] = 100; mem[2] = 50; mem[4] = 20;
        e.DoSimulation();
        var st = EngineTests.Field<List<Stock>>(e, "Stocks")[0];
        Assert.Equal(new double[] { 0, 0, 0, 100, 50, 20 }, EngineTests.Bounds(st.SessionSolid));
        // A mark the kernel keeps on the solid: only a rebuilt solid loses it.
        _data d = default(_data);
        d.type = 2;
        d.d = 7;
        Module1.LiSessionPrimSetProperty(st.SessionSolid, 4, &d);

        // Only the PLC_R position changes here, so the solid is moved and its mark 7 survives.
        mem[6] = 30;
        e.DoSimulation();
        Assert.Equal(new double[] { 30, 0, 0, 130, 50, 20 }, EngineTests.Bounds(st.SessionSolid));
        Module1.LiSessionPrimGetProperty(st.SessionSolid, 4, &d);
        Assert.Equal(7, d.d);

        // A new X size rebuilds the solid. The mark reads 0 afterwards, while the position of 30
        // is kept.
        mem[0] = 200;
        e.DoSimulation();
        Assert.Equal(new double[] { 30, 0, 0, 230, 50, 20 }, EngineTests.Bounds(st.SessionSolid));
        Module1.LiSessionPrimGetProperty(st.SessionSolid, 4, &d);
        Assert.Equal(0, d.d);
        e.Dispose();
    }

    [Fact]
    public void Runtime_boxes_and_cylinders_are_built_centred_and_stay_hidden_through_a_rebuild()
    {
        var e = EngineTests.Load("BOXO,BOX,PLC_SX=10,PLC_SY=20,PLC_SZ=30,PLC_V=B10,UPDATE=B12\nCYLO,CYL=40/50,PLC_V=B11\n" +
            "FIXO,PLC_SX=10,PLC_SY=20,PLC_SZ=30,FIX_ROTZ=90,PLC_V=B13\n");
        var mem = e.MemoryManager.ReadMemory;
        // B10 and B11 are set so that the box and the cylinder start out visible, while FIXO's B13
        // stays 0.
        mem[10] = mem[11] = 1;
        e.DoSimulation();
        var ros = EngineTests.Field<List<RuntimeObject>>(e, "RuntimeObjects");
        // The box is centred in X and Y and rises from 0 in Z. In CYL=40/50 the 40 gives ±20, and
        // the 50 is the height.
        Assert.Equal(new double[] { -5, -10, 0, 5, 10, 30 }, EngineTests.Bounds(ros[0].SessionSolid));
        Assert.Equal(new double[] { -20, -20, 0, 20, 20, 50 }, EngineTests.Bounds(ros[1].SessionSolid));
        Assert.True(Visible(e, ros[0].SessionSolid));
        // A fixed rotation alone turns the object; an address that reads 0 hides it from the start.
        Assert.Equal(new double[] { -20, 0, 0, 0, 10, 30 }, EngineTests.Bounds(ros[2].SessionSolid));
        Assert.False(Visible(e, ros[2].SessionSolid));

        mem[10] = 0;
        e.DoSimulation();
        Assert.False(Visible(e, ros[0].SessionSolid));
        Assert.True(Visible(e, ros[1].SessionSolid));

        // Setting the UPDATE byte B12 rebuilds the box, and the rebuilt box is still hidden.
        mem[12] = 1;
        e.DoSimulation();
        Assert.False(ros[0].Visible);
        Assert.False(Visible(e, ros[0].SessionSolid));
        e.Dispose();
    }

    [Fact]
    public void A_PLC_L_link_carries_its_node_with_the_new_parent_until_released()
    {
        // PART links to node B while byte 20 is nonzero. B moves X by D0, so the part follows B's
        // 10 only while linked and returns to 0 when released.
        var e = EngineTests.Load("A\n  PART,PLC_SX=1,PLC_SY=1,PLC_SZ=1,PLC_L=B20/B\nB,PLC_R=D0/PX\n");
        var mem = e.MemoryManager.ReadMemory;
        BitConverter.GetBytes(10).CopyTo(mem, 0);
        e.DoSimulation();
        var part = EngineTests.Field<List<RuntimeObject>>(e, "RuntimeObjects")[0].SessionSolid;
        Assert.Equal(0, Position(part)[0]);

        mem[20] = 1;
        e.DoSimulation();
        Assert.Equal(10, Position(part)[0]);

        mem[20] = 0;
        e.DoSimulation();
        Assert.Equal(0, Position(part)[0]);
        e.Dispose();
    }
}
