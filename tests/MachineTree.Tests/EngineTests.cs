/*
 * Drives MWEngine the way a host does and checks the results, down to the native geometry. Load
 * writes a machine configuration to a temp file, adds box models built from generated facets and
 * installs a 32-byte memory image. Each test writes bytes of that image by index, runs
 * DoSimulation, and then asserts on public results or on private state reached through Field, Ptr
 * and the Module1 calls that read solid bounds, materials, colours and the view pinhole. Tests
 * that use a collision or stock folder give it a GUID name and delete it after the engine is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using XSimGph;
using Xunit;

/// <summary>
/// Unsafe because the helpers pass raw pointers to native session primitives, materials and the
/// view.
/// </summary>
public unsafe class EngineTests
{
    /// <summary>
    /// Returns the path of a new temp file holding text; nothing here deletes it.
    /// </summary>
    internal static string Temp(string text)
    {
        string name = Path.GetTempFileName();
        File.WriteAllText(name, text);
        return name;
    }

    internal static T Field<T>(object o, string name)
    {
        // Reads a private instance field of MWEngine by name; a wrong name makes GetField return
        // null and GetValue throw NullReferenceException, and T must match the field's type.
        return (T)typeof(MWEngine).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static void* Ptr(MWEngine e, string name)
    {
        // Mono's reflection boxes a pointer field as null, so the field is read by IL.
        var m = new DynamicMethod("", typeof(IntPtr), new[] { typeof(MWEngine) }, typeof(MWEngine));
        // Passing typeof(MWEngine) as the owner lets the dynamic method read that type's private
        // field without a visibility check.
        ILGenerator il = m.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, typeof(MWEngine).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance));
        il.Emit(OpCodes.Ret);
        // The method loads the field, returns it as an IntPtr and is turned into a void*; a new
        // delegate is built on each call.
        return ((Func<MWEngine, IntPtr>)m.CreateDelegate(typeof(Func<MWEngine, IntPtr>)))(e).ToPointer();
    }

    /// <summary>The 12 facets of the box v = x0 y0 z0 x1 y1 z1; bit i of a corner picks the max on axis i.</summary>
    internal static IEnumerable<double[]> Faces(int[] v)
    {
        int[] f = { 0, 1, 3, 0, 3, 2, 4, 7, 6, 4, 5, 7, 0, 5, 4, 0, 1, 5, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
        // t moves three entries at a time, giving 12 facets from the 36 corner numbers.
        for (int t = 0; t < 36; t += 3)
        {
            var c = new double[9];
            // k / 3 picks the facet's corner and k % 3 the axis; that corner's bit for the axis
            // selects v[axis] (min) or v[3 + axis] (max). Corner 5, binary 101, gives v[3], v[1],
            // v[5], that is x1, y0, z1.
            for (int k = 0; k < 9; k++)
                c[k] = v[((f[t + k / 3] >> (k % 3)) & 1) * 3 + k % 3];
            yield return c;
        }
    }

    /// <summary>
    /// Writes only vertex lines, three per facet, with all boxes in one solid; Program.Simulate and
    /// the stock loaders are fed files of this form.
    /// </summary>
    internal static void Stl(string name, params int[][] boxes)
    {
        var sb = new StringBuilder("solid s\n");
        foreach (int[] b in boxes)
            foreach (double[] c in Faces(b))
                sb.AppendFormat("vertex {0} {1} {2}\nvertex {3} {4} {5}\nvertex {6} {7} {8}\n", c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7], c[8]);
        File.WriteAllText(name, sb + "endsolid s\n");
    }

    /// <summary>As a host loads a machine: colours, the tree, one box model per "Node:x0 y0 z0 x1 y1 z1", axes.</summary>
    internal static MWEngine Load(string cfg, params string[] boxes)
    {
        var e = new MWEngine(IntPtr.Zero);
        e.DefineDefaultColours();
        // Adds a Clash colour and a Glass colour with 0.3 opacity, which the colour test expects
        // to show as transparency 70.
        e.LoadColorsFromCfg(new[] { "Clash=FF00FF", "Glass=80C0FF/0.3" });
        // The order below, tree, then models, then unassigned axes, after-load commands and axes,
        // is the same as in Program.Simulate.
        e.LoadMachineTreeFromCfg(Temp(cfg));
        foreach (string b in boxes)
        {
            string[] s = b.Split(':');
            // The text before ':' names the node; naming a node twice adds a second solid to it,
            // as the STOCKS_TOUCH test does for Slide.
            Model(e, s[0], Array.ConvertAll(s[1].Split(' '), int.Parse));
        }
        e.CheckUnassignedAxes();
        e.ProcessAfterLoadCommands();
        e.CreateMachineAxes();
        // 32 bytes cover every address the tests use, up to byte 18.
        e.MemoryManager.ReadMemory = new byte[32];
        return e;
    }

    /// <summary>A box model for the node, as a host adds a model's faces.</summary>
    internal static void Model(MWEngine e, string node, params int[] box)
    {
        e.CreateMachineModel();
        foreach (double[] c in Faces(box))
            e.AddMachineModelFace(c);
        e.FinishMachineModel(true, node);
    }

    static MachineTree.MCHTree Tree(MWEngine e)
    {
        return Field<MachineTree.MCHTree>(e, "mchTree");
    }

    static _LtSessionPrim* Solid(MWEngine e, string node)
    {
        // Only the first solid of the node's assembly is returned, so for a node with two models
        // this is the first one added.
        return Module1.LiViAssemblyGetFirstSolid(Tree(e).GetNodeWithName(node).Assembly);
    }

    static IntPtr Material(_LtSessionPrim* sp)
    {
        _data d = default(_data);
        // The native property is returned in d.p, read back as the pointer that the tests compare
        // with a node's material.
        Module1.LiSessionPrimGetProperty(sp, 2, &d);
        return (IntPtr)d.p;
    }

    static float[] Colour(_LtMaterial* m)
    {
        var c = new float[3];
        // The fixed block pins the array while the native call writes three floats through d.p.
        fixed (float* p = c)
        {
            _data d = default(_data);
            d.type = 4;
            d.p = p;
            Module1.MwMaterialGetProperty(m, 1, &d);
        }
        return c;
    }

    /// <summary>The world box of the solid, to 9 decimals.</summary>
    internal static double[] Bounds(_LtSessionPrim* sp)
    {
        double* b = stackalloc double[6];
        // The extracted primitive is destroyed once its bounds are read.
        _prim* p = Module1.LiPrimitiveSolidExtract(sp);
        CommonFunctions.GetSolidBounds(p, b);
        Module1.MwPrimitiveDestroy(p);
        // Rounding to 9 decimals lets exact Assert.Equal on whole numbers pass despite
        // floating-point noise.
        return Array.ConvertAll(new[] { b[0], b[1], b[2], b[3], b[4], b[5] }, v => Math.Round(v, 9));
    }

    static float[] EyeAndTarget(MWEngine e, out uint perspective)
    {
        var v = new float[9];
        double fov;
        uint q;
        // The pinhole fills eye, target and a third vector in that order, plus the projection flag
        // q and the field of view; only eye and target are returned.
        fixed (float* p = v)
            Module1.MwViewGetPinhole((_view_config*)Ptr(e, "View"), p, p + 3, p + 6, &q, &fov);
        perspective = q;
        return new[] { v[0], v[1], v[2], v[3], v[4], v[5] };
    }

    [Fact]
    public void An_engine_starts_behind_the_refused_licence_with_the_machine_code_and_is_disposed()
    {
        var e = new MWEngine(IntPtr.Zero);
        // Under test the licence is refused, and the activation code is expected to be 47
        // characters long.
        Assert.False(e.CheckLicense());
        Assert.Equal(47, e.ActivationRequestCode().Length);
        e.Dispose();
    }

    [Fact]
    public void Colours_are_named_hex_or_transparent_and_a_redefinition_recolours()
    {
        // A uses a named colour, B a transparent one keyed "Blue/0.5", C the Glass colour, D a hex
        // colour and E none, so E gets Default; D's FF8000 is expected as 1, 128/255, 0.
        using (var e = Load("A,COL=Green\nB,TCOL=Blue\nC,COL=Glass\nD,COL=FF8000\nE\n"))
        {
            var m = Tree(e).Materials;
            Assert.Same(m["Green"], Tree(e).GetNodeWithName("A").Material);
            Assert.Same(m["Blue/0.5"], Tree(e).GetNodeWithName("B").Material);
            Assert.Equal(new float[] { 0, 0, 1 }, Colour(m["Blue/0.5"].Material));
            Assert.Equal(50, m["Blue/0.5"].Transparency);
            Assert.Equal(70, m["Glass"].Transparency);
            Assert.Equal(new float[] { 1, (float)(128 / 255.0), 0 }, Colour(Tree(e).GetNodeWithName("D").Material.Material));
            Assert.Same(m["Default"], Tree(e).GetNodeWithName("E").Material);
            // Redefining Green recolours the same material object that A already holds, to 0,
            // 128/255, 0.
            e.LoadColorsFromCfg(new[] { "Green=008000" });
            Assert.Equal(new float[] { 0, (float)(128 / 255.0), 0 }, Colour(m["Green"].Material));
        }
    }

    [Fact]
    public void A_clash_between_two_groups_is_coloured_written_as_an_image_and_reset_and_one_group_does_not_clash()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // Slide (group 2) moves on X by word 0 and Other (group 1) on Y by word 2. Moving Other by
        // 15 takes its y from -20..-12 to -5..3, into Fixed, yet both share group 1, so the index
        // stays 7; moving Slide by 15 takes its x from -20..-10 to -5..5, a clash.
        using (var e = Load("Fixed,COLLISION=1\nSlide,PLC_R=W0/PX,COLLISION=2\nOther,PLC_R=W2/PY,COLLISION=1\n",
            "Fixed:0 0 0 10 10 10", "Slide:-20 0 0 -10 10 10", "Other:0 -20 0 10 -12 10"))
        {
            // The test expects the index to start at 7, the new count to be written to byte 10,
            // and an image named after the index before the clash, under a folder for today's
            // date.
            e.SetCollisionsData(dir, 7, "B10", true);
            byte[] mem = e.MemoryManager.ReadMemory;
            mem[2] = 15;
            e.DoSimulation();
            Assert.Equal(7, e.GetCollisionIndex());

            mem[0] = 15;
            e.DoSimulation();
            Assert.Equal(8, e.GetCollisionIndex());
            Assert.Equal(8, mem[10]);
            Assert.True(File.Exists(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd"), "7.bmp")));
            IntPtr own = (IntPtr)Tree(e).GetNodeWithName("Slide").Material.Material;
            Assert.Equal(own, Material(Solid(e, "Slide")));

            // PerformClash is private and is invoked by reflection; afterwards Slide shows the
            // Clash material until the screenshot request is handled on the next DoSimulation,
            // which puts back its own material.
            Assert.True((bool)typeof(MWEngine).GetMethod("PerformClash", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(e, null));
            Assert.Equal((IntPtr)Tree(e).GetMaterial("Clash"), Material(Solid(e, "Slide")));
            e.ScreenShotRequest = true;
            e.ScreenShotsEnabled = false;
            e.DoSimulation();
            Assert.Equal(own, Material(Solid(e, "Slide")));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void A_tool_moved_by_its_position_touching_a_stock_is_a_collision_only_while_its_rapid_address_reads_1()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // Cutter is indented under Head, so it follows Head's Z from word 0; it has diameter 10,
        // length from word 8 and X from word 6. Part is a 40 x 40 x 10 stock whose rapid-collision
        // flag is byte 4.
        using (var e = Load("Head,PLC_R=W0/PZ\n  Cutter,TOOL,PLC_SX=10,PLC_SZ=W8,PLC_R=W6/PX,COLLISION=1\nPart,STOCK,PLC_SX=40,PLC_SY=40,PLC_SZ=10,COLLISION=1,RAPID_COLLISION=B4\n"))
        {
            e.SetCollisionsData(dir, 0, "", false);
            byte[] mem = e.MemoryManager.ReadMemory;
            // X 30 with diameter 10 is what gives the tool's x bounds 25..35 asserted below.
            mem[6] = 30;
            mem[8] = 20;
            e.DoSimulation();
            // Head moves while byte 4 is 0, so contact with Part does not count; moving again with
            // byte 4 set to 1 gives index 1.
            mem[0] = 1;
            e.DoSimulation();
            Assert.Equal(0, e.GetCollisionIndex());
            // The tool keeps its fixed diameter as it moves, and when it is hidden and shown again.
            Tool t = Field<List<Tool>>(e, "Tools")[0];
            double[] b = Bounds(t.SessionSolid);
            Assert.Equal(new double[] { 25, 35 }, new[] { b[0], b[3] });
            t.SetVisible(Ptr(e, "Viewport"), Ptr(e, "Session"), false);
            t.SetVisible(Ptr(e, "Viewport"), Ptr(e, "Session"), true);
            Assert.Equal(b, Bounds(t.SessionSolid));
            mem[0] = 2;
            mem[4] = 1;
            e.DoSimulation();
            Assert.Equal(1, e.GetCollisionIndex());
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Command_buttons_write_memory_by_value_and_by_toggle_and_light_buttons_report_their_state()
    {
        using (var e = Load(""))
        {
            // W8/0..200 makes MemoryRange MinPos 0 and Range 200; the test expects pressing this
            // button with 50 to write 100 to byte 8.
            e.AddCommandButtonFromString("PS,TEXT=Feed,PLC_W=W8/0..200", 1);
            e.AddCommandButtonFromString("SEL,TEXT=Mode,PLC_W=B12", 1);
            e.AddCommandButtonFromString("LS,TEXT=Lamp,PLC_R=B13", 2);
            byte[] mem = e.MemoryManager.ReadMemory;
            // Tags follow the order of adding across panels: the feed button is 1, the mode button
            // 2 and the lamp 3, so tag 4 does not exist and returns false.
            Assert.True(e.ExecuteCommandButton(1, 50));
            Assert.Equal(100, mem[8]);
            Assert.True(e.ExecuteCommandButton(2));
            // The SEL button toggles byte 12: 1 on the first press, 0 on the second.
            Assert.Equal(1, mem[12]);
            e.ExecuteCommandButton(2);
            Assert.Equal(0, mem[12]);
            Assert.False(e.ExecuteCommandButton(4));

            mem[13] = 1;
            e.DoSimulation();
            Assert.True(e.LightButtonsChanged);
            string text = null;
            int tag = 0, panel = 0;
            var type = CommandButtonType.Button;
            bool on = false;
            Assert.True(e.GetFirstLightButton(ref text, ref tag, ref panel, ref type, ref on));
            Assert.Equal("Lamp", text);
            Assert.Equal(3, tag);
            Assert.Equal(CommandButtonType.Light, type);
            Assert.True(on);
        }
    }

    [Fact]
    public void A_show_hide_button_hides_and_shows_its_node_and_writes_its_address()
    {
        using (var e = Load("Door,MENU=Front door,PLC_W=B14\n", "Door:0 0 0 10 10 10"))
        {
            byte[] mem = e.MemoryManager.ReadMemory;
            // Byte 14 starts at 5 so the test can see it overwritten with 0 on hide and 1 on show,
            // while the viewport property read back is 0 and then 1.
            mem[14] = 5;
            _data d = default(_data);
            Assert.False(e.ExecuteShowHideButton(1, false));
            Module1.LiMWViewportGetSessPrimProperty(Ptr(e, "Viewport"), Solid(e, "Door"), 1, &d);
            Assert.Equal(0, d.i);
            Assert.Equal(0, mem[14]);
            Assert.True(e.ExecuteShowHideButton(1, true));
            Module1.LiMWViewportGetSessPrimProperty(Ptr(e, "Viewport"), Solid(e, "Door"), 1, &d);
            Assert.Equal(1, d.i);
            Assert.Equal(1, mem[14]);
            Assert.Equal("Front door", e.GetNameOfSHowHideButton(1));
        }
    }

    [Fact]
    public void The_view_fits_the_machine_orthographic_or_perspective_zooms_and_takes_the_render_mode()
    {
        using (var e = Load("Box\n", "Box:0 0 0 100 50 20"))
        {
            uint persp;
            // The default render mode is expected to be 5, and SetRenderMode(1) to store 4.
            Assert.Equal(5u, Field<uint>(e, "RenderMode"));
            e.SetRenderMode(1);
            Assert.Equal(4u, Field<uint>(e, "RenderMode"));
            e.SetOrthographic(true);
            float[] v = EyeAndTarget(e, out persp);
            Assert.Equal(0u, persp);
            // The orthographic target is the centre of the 100 x 50 x 20 box, 50, 25, 10.
            Assert.Equal(new float[] { 50, 25, 10 }, new[] { v[3], v[4], v[5] });
            double d0 = Math.Abs(v[0] - v[3]);
            // Zooming by 120 is expected to bring the eye closer to the target along x.
            e.ViewZoom(120);
            v = EyeAndTarget(e, out persp);
            Assert.True(Math.Abs(v[0] - v[3]) < d0);
            e.SetOrthographic(false);
            EyeAndTarget(e, out persp);
            Assert.Equal(1u, persp);
        }
    }

    [Fact]
    public void A_drag_pans_or_orbits_the_view_and_a_pick_stores_the_point_and_toggles_a_click_object()
    {
        // Lamp writes byte 15 when clicked and shows green, 00FF00, while that byte is set.
        using (var e = Load("Lamp,PLC_W=B15/00FF00\n", "Lamp:0 0 0 10 10 10"))
        {
            uint persp;
            e.SetOrthographic(false);
            float[] v0 = EyeAndTarget(e, out persp);
            e.SetPanning();
            e.ViewMouseMove(10, 0);
            float[] v1 = EyeAndTarget(e, out persp);
            Assert.NotEqual(v0[3], v1[3]);
            e.SetRotating();
            e.ViewMouseMove(10, 0);
            float[] v2 = EyeAndTarget(e, out persp);
            Assert.NotEqual(v1[0], v2[0]);
            // Panning moves the target; orbiting moves the eye but keeps the target; after
            // ClearMouseEvent a further move changes nothing.
            Assert.Equal(v1[3], v2[3]);
            e.ClearMouseEvent();
            e.ViewMouseMove(10, 0);
            Assert.Equal(v2, EyeAndTarget(e, out persp));

            e.SetOrthographic(false);
            byte[] mem = e.MemoryManager.ReadMemory;
            // A pick at 0, 0 misses; 320, 240 hits the lamp, stores a point within its 0..10 box
            // to 1e-6, sets byte 15 and colours it green, and a second hit clears the byte and
            // restores the Default colour.
            Assert.False(e.PickPoint(0, 0));
            Assert.True(e.PickPoint(320, 240));
            double x = -1, y = -1, z = -1;
            e.SetSelectedPointFromActual(1, ref x, ref y, ref z);
            Assert.InRange(x, -1e-6, 10 + 1e-6);
            Assert.InRange(y, -1e-6, 10 + 1e-6);
            Assert.InRange(z, -1e-6, 10 + 1e-6);
            Assert.Equal(1, mem[15]);
            _LtMaterial* lamp = (_LtMaterial*)Material(Solid(e, "Lamp"));
            Assert.Equal(new float[] { 0, 1, 0 }, Colour(lamp));
            e.PickPoint(320, 240);
            Assert.Equal(0, mem[15]);
            Assert.Equal(Colour(Tree(e).GetMaterial("Default")), Colour(lamp));
        }
    }

    [Fact]
    public void Stocks_come_back_from_numbered_MW_and_STL_files_and_a_saved_file_is_a_model()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(dir, "in.stl.d"));
        // Part is a 20 x 20 x 10 stock shifted 100 in X by OFSX+, so its saved and reloaded solid
        // spans x 100..120.
        using (var e = Load("Part,STOCK,PLC_SX=20,PLC_SY=20,PLC_SZ=10,OFSX+=100\nBar,STOCK,PLC_SX=5,PLC_SY=5,PLC_SZ=5\nHolder\n"))
        {
            e.DoSimulation();
            var stocks = Field<List<Stock>>(e, "Stocks");
            // A number goes before the final extension only, and a name may have none.
            string mw = Path.Combine(dir, "part");
            e.OutputStocksAsMW(mw);
            Stl(Path.Combine(dir, "in.stl.d", "two_1.stl"), new[] { 0, 0, 0, 5, 5, 5 });
            // Asking for two.stl loads two_1.stl into the first stock, placed at the same offset,
            // so the 5 mm box spans x 100..105.
            e.LoadStocksFromSTL(false, Path.Combine(dir, "in.stl.d", "two.stl"));
            Assert.Equal(new double[] { 100, 0, 0, 105, 5, 5 }, Bounds(stocks[0].SessionSolid));
            e.LoadStocksFromMW(mw);
            Assert.Equal(new double[] { 100, 0, 0, 120, 20, 10 }, Bounds(stocks[0].SessionSolid));
            // The saved file part_1 loaded as a model for Holder is expected at the origin, 0..20
            // by 0..20 by 0..10.
            e.CreateMachineModel(mw + "_1");
            e.FinishMachineModel(false, "Holder");
            Assert.Equal(new double[] { 0, 0, 0, 20, 20, 10 }, Bounds(Solid(e, "Holder")));
            // A file that cannot be written, or that holds no solid, is a failure.
            Assert.False(stocks[1].SaveToMWFile(Path.Combine(dir, "none", "bar")));
            Assert.False(stocks[1].LoadFromMWFile(Temp("no solid"), Ptr(e, "Session"), Field<object>(e, "ViewLock")));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void A_rotary_axis_turns_about_its_placed_model_and_takes_the_rotation_about_itself_as_its_zero_position()
    {
        // The model is moved by the sum of OFSX+ and OFSX before its centre is taken.
        using (var e = Load("Turntable,PLC_R=W0/RZ,ROTZ=90,CREATE_DUMMY,OFSX+=50,OFSX=30\n", "Turntable:0 -1 0 20 1 1"))
        {
            e.DoSimulation();
            // The 20 x 2 x 1 box is moved 50 + 30 = 80 in X, so its centre is x 90, y 0; turning
            // 90 degrees about that centre gives x 89..91 and y -10..10.
            Assert.Equal(new double[] { 89, -10, 0, 91, 10, 1 }, Bounds(Solid(e, "Turntable")));
        }
    }

    [Fact]
    public void A_two_body_stock_splits_with_CHECK_SPLIT_and_loses_its_chip_with_REMOVE_CHIP()
    {
        string cwd = Environment.CurrentDirectory;
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        using (var e = Load("P1,STOCK,CHECK_SPLIT\nP2,STOCK,REMOVE_CHIP\nSlide,PLC_R=W0/PX\n", "Slide:100 100 100 110 110 110"))
        {
            try
            {
                // LoadStocksFromSTL with an empty name is expected to read stock1.stl and
                // stock2.stl from the current directory, so it is switched to the temp folder and
                // restored in finally.
                Environment.CurrentDirectory = dir;
                // Each file holds a 10 mm cube and a separate 1 mm chip.
                Stl("stock1.stl", new[] { 0, 0, 0, 10, 10, 10 }, new[] { 20, 0, 0, 21, 1, 1 });
                Stl("stock2.stl", new[] { 0, 0, 0, 10, 10, 10 }, new[] { 20, 0, 0, 21, 1, 1 });
                e.LoadStocksFromSTL(false, "");
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            e.MemoryManager.ReadMemory[0] = 1;
            e.DoSimulation();
            var stocks = Field<List<Stock>>(e, "Stocks");
            // P1 splits into two stocks and P2 drops its chip, leaving three: both cubes first,
            // then P1's chip.
            Assert.Equal(3, stocks.Count);
            Assert.Equal(new double[] { 0, 0, 0, 10, 10, 10 }, Bounds(stocks[0].SessionSolid));
            Assert.Equal(new double[] { 0, 0, 0, 10, 10, 10 }, Bounds(stocks[1].SessionSolid));
            Assert.Equal(new double[] { 20, 0, 0, 21, 1, 1 }, Bounds(stocks[2].SessionSolid));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void STOCKS_TOUCH_counts_the_touched_stocks_and_COLLISION_ENABLE_parks_and_restores_the_groups()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // Only the slide's second solid reaches the guard.
        using (var e = Load("Part,STOCK,PLC_SX=20,PLC_SY=20,PLC_SZ=10,COLLISION=1\nProbe,PLC_F=STOCKS_TOUCH/RB16/WB17\n" +
            "Guard,COLLISION=1\nSlide,PLC_R=W0/PX,COLLISION=2,PLC_F=COLLISION_ENABLE/RB18\n",
            "Probe:5 5 5 6 6 6", "Guard:0 30 0 10 40 10", "Slide:-30 60 0 -20 70 10", "Slide:-30 30 0 -20 40 10"))
        {
            e.SetCollisionsData(dir, 0, "", false);
            byte[] mem = e.MemoryManager.ReadMemory;
            // Byte 16 asks Probe, inside Part, to count the stocks it touches, and the count 1 is
            // expected in byte 17; byte 18 keeps the Slide's collision group enabled.
            mem[16] = 1;
            mem[18] = 1;
            e.DoSimulation();
            Assert.Equal(1, mem[17]);
            Field<List<SpecialFunctionObject>>(e, "SpecialFunctionObjects")[0].PerformAction(null, null, null, null);

            mem[18] = 0;
            // At 25 the slide's second solid moves from x -30..-20 to -5..5, into Guard, but with
            // byte 18 cleared no clash is counted; with byte 18 set again, moving to 26 gives
            // index 1.
            mem[0] = 25;
            e.DoSimulation();
            Assert.Equal(0, e.GetCollisionIndex());
            mem[18] = 1;
            mem[0] = 26;
            e.DoSimulation();
            Assert.Equal(1, e.GetCollisionIndex());
        }
        Directory.Delete(dir, true);
    }
}
