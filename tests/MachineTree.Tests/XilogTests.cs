/*
 * These tests feed Xilog database files to the engine, one file per request property: tools and
 * heads, fixed holders, library devices, workpiece states and variables. Load builds the engine
 * from the Machine tree, enables Xilog and gives it an 8-byte memory. Each test writes the
 * controller bytes and then runs DoSimulation, which reads the memory and the pending database
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using XSimGph;
using Xunit;

public unsafe class XilogTests
{
    /// <summary>
    /// Tool follows the ID in W0, and Place is fixed to holder 11. Table1 and Table2 are stock
    /// holders 1 and 2, with Table1 moved by W4. Piece takes its state from W2. Slide follows
    /// variable L1, and Fixture holds device 1.
    /// </summary>
    const string Machine =
        "Machine\n  Spindle\n    Holder\n      Tool,TOOL,PLC_ID=W0\n      NoCut\n  Changer\n    Place,HOLDER_ID=11\n" +
        "  Table1,STOCK_HOLDER=1,PLC_R=W4/PX\n  Table2,STOCK_HOLDER=2\n  Piece,STOCK,PLC_ID=W2,STOCK_AREA=1\n" +
        "  Slide,VAR_R=\"L1\"/PX,CREATE_DUMMY\n  Fixture,DEVICE_HOLDER=1\n";

    /// <summary>
    /// The tree is loaded, checked and given its axes before Xilog is enabled and the memory is
    /// replaced.
    /// </summary>
    static MWEngine Load()
    {
        var e = new MWEngine(IntPtr.Zero);
        e.DefineDefaultColours();
        e.LoadMachineTreeFromCfg(EngineTests.Temp(Machine));
        e.CheckUnassignedAxes();
        e.CreateMachineAxes();
        e.XilogEnabled = true;
        e.MemoryManager.ReadMemory = new byte[8];
        return e;
    }

    static MCHTreeNode Node(MWEngine e, string name)
    {
        return EngineTests.Field<MachineTree.MCHTree>(e, "mchTree").GetNodeWithName(name);
    }

    static IdObject Id(MWEngine e, string node)
    {
        // Nodes are matched by CompleteName, with the levels joined by underscores. Find returns
        // null when nothing matches.
        return EngineTests.Field<List<IdObject>>(e, "IdObjects").Find(o => o.Node.CompleteName == node);
    }

    /// <summary>
    /// This writes a binary STL file: an 80-byte header, a count of 12 triangles, and for each
    /// triangle a zeroed 12-byte normal, the face coordinates as floats and a 2-byte attribute.
    /// </summary>
    static string BinaryStl(params int[] box)
    {
        string name = Path.GetTempFileName();
        using (var w = new BinaryWriter(System.IO.File.Create(name)))
        {
            w.Write(new byte[80]);
            w.Write(12);
            foreach (double[] c in EngineTests.Faces(box))
            {
                w.Write(new byte[12]);
                foreach (double v in c)
                    w.Write((float)v);
                w.Write((short)0);
            }
        }
        return name;
    }

    [Fact]
    public void A_PLC_ID_value_builds_its_tool_or_head_and_0_releases_it()
    {
        using (var e = Load())
        {
            e.RequestXilogToolsDatabaseUpdate = EngineTests.Temp("TOOL,ID=5,CYL=20/80,HOLDER=40/60,NO_CUT=20/30,PX=5,PZ=-20,RX=90\nHEAD,ID=9,DX=50,DY=50,DZ=100\n" +
                "TOOL,ID=8,STL=" + BinaryStl(-4, -4, 0, 4, 4, 50) + ",PX=100\n");
            e.MemoryManager.ReadMemory[0] = 5;
            e.DoSimulation();
            e.DoSimulation();
            IdObject id = Id(e, "Machine_Spindle_Holder_Tool");
            // In CYL=20/80 the first value, 20, is the diameter, so the radius is 10.
            Assert.Equal(10, id.Tools[0].Radius);
            // The record's offset goes along the ID node's axes, and its rotation turns the tool.
            Assert.Equal(new double[] { -5, -80, -30, 15, 0, -10 }, EngineTests.Bounds(id.Tools[0].SessionSolid));
            // The tool, holder and no-cut solids each go into the assembly of their own node.
            Assert.True(Module1.LiViSolidGetAssembly(id.Tools[0].SessionSolid) == id.Node.Assembly);
            Assert.True(Module1.LiViSolidGetAssembly(id.ToolHolders[0].SessionSolid) == id.HolderNode.Assembly);
            Assert.True(Module1.LiViSolidGetAssembly(id.NoCutTools[0].SessionSolid) == id.NoCutNode.Assembly);

            // ID 9 is a HEAD record, so the tool is dropped and the head's DZ is read.
            e.MemoryManager.ReadMemory[0] = 9;
            e.DoSimulation();
            Assert.Empty(id.Tools);
            Assert.Equal(100, id.Head.Dz);

            e.MemoryManager.ReadMemory[0] = 8;
            e.DoSimulation();
            e.DoSimulation();
            // The STL box runs from -4 to 4 in X and is shifted by PX 100 to 96..104.
            Assert.Equal(new double[] { 96, -4, 0, 104, 4, 50 }, EngineTests.Bounds(id.Tools[0].SessionSolid));

            // An ID of 0 clears the head, the engine's tool list and its runtime objects.
            e.MemoryManager.ReadMemory[0] = 0;
            e.DoSimulation();
            Assert.Null(id.Head);
            Assert.Empty(EngineTests.Field<List<Tool>>(e, "Tools"));
            Assert.Empty(EngineTests.Field<List<RuntimeObject>>(e, "RuntimeObjects"));
        }
    }

    [Fact]
    public void A_fixed_HOLDER_ID_builds_once()
    {
        using (var e = Load())
        {
            // The record carries no PLC_ID, and HOLDER_ID 11 matches Place's fixed value.
            e.RequestXilogToolsDatabaseUpdate = EngineTests.Temp("TOOL,ID=6,HOLDER_ID=11,CYL=10/50\n");
            e.DoSimulation();
            IdObject id = Id(e, "Machine_Changer_Place");
            Tool t = id.Tools[0];
            e.DoSimulation();
            // A second run keeps the same Tool instance instead of building a new one.
            Assert.Same(t, Assert.Single(id.Tools));
            Assert.Equal(50, t.Length);
        }
    }

    [Fact]
    public void A_device_is_copied_from_the_library_with_its_offset_and_variables()
    {
        using (var e = Load())
        {
            // The quoted names D, L and W are variables that the DEVICE record fills in.
            e.LoadLibraryTreeFromCfg(EngineTests.Temp("Clamp\n  Body,CYL=\"D\"/\"L\"\n  Jaw,OFSX=\"W\",PLC_R=W4/PX\n"));
            e.CreateLibraryModel();
            foreach (double[] c in EngineTests.Faces(new[] { 0, 0, 20, 20, 60, 40 }))
                e.AddLibraryModelFace(c);
            e.FinishLibraryModel(true, "Clamp_Jaw");
            e.LibraryLoaded = true;
            e.RequestXilogDevicesDatabaseUpdate = EngineTests.Temp("DEVICE,ID=Clamp,HOLDER_ID=1,PX=300,RZ=90,D=20,W=70\n");
            e.DoSimulation();
            // D=20 is substituted, and L, absent from the record, appears as 0.
            Assert.Equal("20/0", Node(e, "Machine_Fixture_Clamp_Body").Cfg.GetValue("CYL"));
            // The device's PX becomes the offset OFSX+ of the copied node.
            Assert.Equal("300", Node(e, "Machine_Fixture_Clamp").Cfg.GetValue("OFSX+"));
            // The jaw's axis and its quoted offset turn with the device.
            MCHTreeNode n = Node(e, "Machine_Fixture_Clamp_Jaw");
            // The PX axis turned by RZ=90 points along Y. The rounding removes floating-point
            // noise.
            Assert.Equal(new[] { 0.0, 1, 0 }, new[] { Math.Round(n.MchAxis.Vx, 9), Math.Round(n.MchAxis.Vy, 9), Math.Round(n.MchAxis.Vz, 9) });
            // The model spans X 0..20, Y 0..60 and Z 20..40. Turned 90° it spans X -60..0 and Y
            // 0..20. W=70 shifts it to Y 70..90, and PX 300 shifts it to X 240..300.
            Assert.Equal(new double[] { 240, 70, 20, 300, 90, 40 }, EngineTests.Bounds(Module1.LiViAssemblyGetFirstSolid(n.Assembly)));
        }
        // The quoted names are found one after the other, whether or not each is replaced.
        var cfg = new MachineConfiguration();
        cfg.Create("Jaw,OFSX=\"W\",OFSY=\"D\"");
        string name = "";
        Assert.True(cfg.FindFirstVariableValue(ref name));
        Assert.True(cfg.FindNextVariableValue(ref name));
        // The returned name keeps its quotes, and the last call returns false once no quoted value
        // is left.
        Assert.Equal("\"D\"", name);
        Assert.False(cfg.FindNextVariableValue(ref name));
    }

    [Fact]
    public void Workpiece_states_create_swap_and_delete_a_stock_and_build_a_shaped_one()
    {
        using (var e = Load())
        {
            // The first holder stands at X 50 and has a model of its own.
            e.MemoryManager.ReadMemory[4] = 50;
            // Table1 gets the model box (0, 0, -1)–(1, 1, 0), which appears shifted by the table's
            // X 50 at the end.
            EngineTests.Model(e, "Machine_Table1", 0, 0, -1, 1, 1, 0);
            // State 1 creates piece 1 on holder 1. States 2 and 3 move it to holder 2 and then to
            // holder 0, and state 4 creates the shaped piece 2.
            e.RequestXilogWorkpiecesDatabaseUpdates.Add(EngineTests.Temp("AREA,ID=1\nPIECE,STATE=1,ID=1,HOLDER_ID=1,DX=60,DY=40,DZ=18,PX=100\n" +
                "SWAP,STATE=2,ID=1,HOLDER_ID=2\nSWAP,STATE=3,ID=1,HOLDER_ID=0\n" +
                "PIECE,STATE=4,ID=2,HOLDER_ID=1,DX=100,DY=50,DZ=10,PX=500,SHAPE=-100/0/0/0/0/50/-100/50\n"));
            e.DoSimulation();
            var stocks = EngineTests.Field<List<Stock>>(e, "Stocks");
            for (byte state = 1; state <= 4; state++)
            {
                e.MemoryManager.ReadMemory[2] = state;
                e.DoSimulation();
                e.DoSimulation();
                // For states 1 and 2 the single stock sits in Table1 and then Table2. State 3,
                // with HOLDER_ID 0, is not checked here, and after the loop only piece 2 remains.
                if (state < 3)
                    Assert.True(Module1.LiViSolidGetAssembly(Assert.Single(stocks).SessionSolid) == Node(e, "Machine_Table" + state).Assembly);
                if (state == 1)
                {
                    // PX 100 plus the table's 50 puts the piece at X 150, and DX 60 ends it at
                    // 210.
                    Assert.Equal(new double[] { 150, 0, 0, 210, 40, 18 }, EngineTests.Bounds(stocks[0].SessionSolid));
                    // Reloaded from a file, the piece takes the file's solid at its own position.
                    string stl = Path.GetTempFileName();
                    EngineTests.Stl(stl, new[] { 0, 0, 0, 10, 20, 5 });
                    e.LoadStocksFromSTL(false, stl);
                    Assert.Equal(new double[] { 150, 0, 0, 160, 20, 5 }, EngineTests.Bounds(stocks[0].SessionSolid));
                }
            }
            Stock st = Assert.Single(stocks);
            Assert.Equal(2, st.ID);
            // The shape's X runs from -100 to 0 relative to PX 500 plus 50, so it spans X
            // 450..550.
            Assert.Equal(new double[] { 450, 0, 0, 550, 50, 10 }, EngineTests.Bounds(st.SessionSolid));
            // The holder keeps its model.
            Assert.Equal(new double[] { 50, 0, -1, 51, 1, 0 }, EngineTests.Bounds(CommonFunctions.GetFixtureSolidFromAssembly(Node(e, "Machine_Table1").Assembly)));
        }
    }

    [Fact]
    public void A_VAR_R_axis_moves_only_when_its_variable_changes()
    {
        using (var e = Load())
        {
            _LtSessionPrim* s = Module1.LiViAssemblyGetFirstSolid(Node(e, "Machine_Slide").Assembly);
            double* p = stackalloc double[3];
            // Repeating 50 leaves the slide where it was and SimIdle at 1. Changing to 70 moves
            // the slide, and SimIdle returns to 0.
            int[] values = { 50, 50, 70 }, idle = { 0, 1, 0 };
            for (int n = 0; n < 3; n++)
            {
                e.RequestXilogVariablesDatabaseUpdate = EngineTests.Temp("VAR,L1=" + values[n] + "\n");
                e.DoSimulation();
                Assert.Equal(idle[n], e.SimIdle);
                Module1.LiViSolidGetPosition(s, p);
                Assert.Equal(values[n], p[0], 6);
            }
        }
    }
}
