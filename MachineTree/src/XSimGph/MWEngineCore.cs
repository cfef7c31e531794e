using System.Collections.Generic;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace XSimGph
{
    public partial class MWEngine
    {
        /// <summary>
        /// Starts the kernel and makes the view, session, viewport and drawable that draw into the
        /// window hwnd, then the trees, lists and managers. DestroyEngine undoes all of it.
        /// </summary>
        public unsafe MWEngine(IntPtr hwnd)
        {
            Module1.MwSystemInitialise();
            Module1.MwSystemStart();
            Module1.MwThreadRegister();
            ViewLock = new object();
            View = Module1.MwViewCreate();
            Session = Module1.LiSessionCreate(0);
            Viewport = Module1.LiMWViewportCreate(Session, View);
            Drawable = Module1.LiDrawableCreate((HWND__*)hwnd.ToPointer(), Viewport, 0);
            SetRenderMode(0);
            mchAxes = new List<MCHAxis>();
            Tools = new List<Tool>();
            Stocks = new List<Stock>();
            VisibleObjects = new List<VisibleObject>();
            RuntimeObjects = new List<RuntimeObject>();
            LinkedObjects = new List<LinkedObject>();
            CommandButtons = new List<CommandButton>();
            LightButtons = new List<CommandButton>();
            ShowHideButtons = new List<ShowHideButton>();
            ClickObjects = new List<ClickObject>();
            IdObjects = new List<IdObject>();
            SpecialFunctionObjects = new List<SpecialFunctionObject>();
            StocksHolders = new Dictionary<int, MCHTreeNode>();
            DevicesHolders = new Dictionary<int, MCHTreeNode>();
            DynamicCollisionList = new List<IntPtr>();
            mchTree = new MachineTree.MCHTree(ViewLock);
            libTree = new MachineTree.MCHTree(ViewLock);
            stlBuffer = new StlBuffer();
            stlLibBuffer = new StlBuffer();
            MemoryManager = new XSimMem.MemManager();
            xilogManager = new XSimXlg.XilogManager();
            // Slot 0 is the current (picked) point; stored points start at 1.
            SelectedPoints = new Double3dPoint[10];
            CollisionImagesPath = "";
            CollisionIndex.Clear();
            // The first cycle shows or hides every PLC_V object as its address reads.
            ForceVisibleObjectsRefresh = true;
            RequestXilogToolsDatabaseUpdate = "";
            RequestXilogDevicesDatabaseUpdate = "";
            RequestXilogVariablesDatabaseUpdate = "";
            RequestXilogWorkpiecesDatabaseUpdates = new List<string>();
            try
            {
                BaseFunctions.GetCPUID();
                BaseFunctions.GetHDID();
            }
            catch (NotImplementedException)
            {
                // WMI exists only on Windows; elsewhere the hardware IDs stay 0.
            }
        }



        /// <summary>
        /// "Name=RRGGBB[/alpha]" adds the material Name, or recolours it when it exists. A text
        /// without "=" is its own name: "Blue/0.5" (TCOL) takes the colour of the material Blue
        /// with opacity 0.5, "FF8000" is read as a colour. A text that gives no colour adds
        /// nothing.
        /// </summary>
        private unsafe void AddMaterialFromString(string line)
        {
            string name = line, col = line;
            double alpha = 1;
            int n = line.IndexOf('=');
            if (n >= 0)
            {
                name = line.Substring(0, n).Trim();
                col = line.Substring(n + 1).Trim();
            }
            n = col.IndexOf('/');
            if (n >= 0)
            {
                alpha = Convert.ToDouble(col.Substring(n + 1), NumberFormatInfo.InvariantInfo);
                col = col.Substring(0, n);
            }
            float* rgb = stackalloc float[3];
            NodeMaterial nm;
            int hex;
            if (mchTree.Materials.TryGetValue(col, out nm) && nm.Material != null)
            {
                GetMaterialColour(nm.Material, rgb);
            }
            else if (int.TryParse(col, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex))
            {
                rgb[0] = (float)(((hex >> 16) & 255) / 255.0);
                rgb[1] = (float)(((hex >> 8) & 255) / 255.0);
                rgb[2] = (float)((hex & 255) / 255.0);
            }
            else
            {
                return;
            }
            int transparency = (int)Math.Round((1 - alpha) * 100);
            _LtMaterial* mat = Module1.MwMaterialCreate(1, (uint)transparency);
            Module1.MwMaterialSetColour(mat, rgb);
            if (mchTree.Materials.TryGetValue(name, out nm))
                nm.ReplaceColor(mat, transparency);
            else
                mchTree.Materials.Add(name, new NodeMaterial(mat, transparency));
        }



        private static unsafe void GetMaterialColour(_LtMaterial* material, float* rgb)
        {
            _data d = default(_data);
            d.type = 4;
            d.p = rgb;
            Module1.MwMaterialGetProperty(material, 1, &d);
        }



        /// <summary>
        /// The solid that gives a tool, stock or runtime object its frame, and an axis without
        /// geometry a solid to move: the assembly's dummy, else (create false) any solid it has,
        /// else a new dummy, a disabled 0.001 cube at the assembly's origin flagged dummy in its
        /// SessionPrimData.
        /// </summary>
        private unsafe _LtSessionPrim* GetOrCreateDummyGeometry(void* assembly, NodeMaterial material, MachineConfiguration cfg, [MarshalAs(UnmanagedType.U1)] bool create)
        {
            if (assembly == null)
                return null;
            _LtSessionPrim* sp = CommonFunctions.GetDummyObjectFromAssembly(assembly);
            if (sp == null && !create)
                sp = Module1.LiViAssemblyGetFirstSolid(assembly);
            if (sp != null)
                return sp;
            double* box = stackalloc double[] { -0.0005, -0.0005, -0.0005, 0.001, 0.001, 0.001 };
            Monitor.Enter(ViewLock);
            try
            {
                _prim* prim = Module1.LiPrimitiveCreateBoxSolid(box, 0);
                if (material != null)
                    material.SetSolidMaterial(prim);
                sp = Module1.LiSessionAddPrim(Session, prim);
                Module1.LiViAssemblyAddSolid(assembly, sp);
                Module1.LiViSolidSetEnabled(sp, 0);
                SessionPrimData* data = Module1.AttachSessionPrimData(Module1.new_SessionPrimData(), sp);
                data->dummy = 1;
                if (material != null)
                    Module1.SetMaterial(data, material.Material);
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
            return sp;
        }



        /// <summary>
        /// Shows or hides the solids of the assembly and of every assembly below it.
        /// </summary>
        private unsafe void SetAssemblyVisible(void* assembly, [MarshalAs(UnmanagedType.U1)] bool visible)
        {
            if (assembly == null)
                return;
            Monitor.Enter(ViewLock);
            try
            {
                for (_LtSessionPrim* sp = Module1.LiViAssemblyGetFirstSolid(assembly); sp != null; sp = Module1.LiViSolidGetNextInAssembly(sp))
                    RuntimeSolid.SetVisible(Viewport, sp, visible);
                for (void* a = Module1.LiViAssemblyGetFirstChild(assembly); a != null; a = Module1.LiViAssemblyGetNextChild(a))
                    SetAssemblyVisible(a, visible);
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
        }



        /// <summary>
        /// True when the solid has faces (a box of some size). The kernel cleans session solids
        /// only, so a primitive is checked, not changed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool CheckAndCleanSolid(_prim* prim)
        {
            double* b = stackalloc double[6];
            return CommonFunctions.GetSolidBounds(prim, b) && (b[3] > b[0] || b[4] > b[1] || b[5] > b[2]);
        }



        /// <summary>
        /// The machine's counterpart of FinishLibraryModel: the model takes the node's material
        /// and cleaning, goes into the session and the node's assembly, and its SessionPrimData
        /// gets the node's collision groups.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FinishMachineModel(MCHTreeNode node)
        {
            if (node == null || CreateModel == null || node.Assembly == null)
                return false;
            NodeMaterial nm = node.Material;
            if (nm != null)
                nm.SetSolidMaterial(CreateModel);
            if (CleanSolidsWhileLoadingModel || node.Cfg.ContainsKey("CLEAN"))
                CheckAndCleanSolid(CreateModel);
            int g1 = GetCollisionGroup(node.Cfg, "COLLISION");
            int g2 = GetCollisionGroup(node.Cfg, "SECOND_COLLISION");
            Monitor.Enter(ViewLock);
            try
            {
                _LtSessionPrim* sp = Module1.LiSessionAddPrim(Session, CreateModel);
                Module1.LiViAssemblyAddSolid(node.Assembly, sp);
                SessionPrimData* data = Module1.AttachSessionPrimData(Module1.new_SessionPrimData(), sp);
                if (nm != null)
                {
                    Module1.SetMaterial(data, nm.Material);
                    nm.SetSessionSolidEdgesColour(sp);
                }
                data->group1 = g1;
                data->group2 = g2;
                data->hidden = (g1 != 0 || g2 != 0) && node.Cfg.ContainsKey("HIDDEN_NO_COLLISION");
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
            return true;
        }



        /// <summary>
        /// A collision key without a value is group 1. A device's non-zero groups are raised by
        /// its holder's BASE_COLLISION, so two devices do not share groups.
        /// </summary>
        private static int GetCollisionGroup(MachineConfiguration cfg, string key)
        {
            string s = null;
            if (!cfg.TryGetValue(key, ref s, "1"))
                return 0;
            int g = Convert.ToInt16(CommonFunctions.ExtractStringFromOptions(ref s), NumberFormatInfo.InvariantInfo);
            return g != 0 ? g + cfg.TryGetIntValue("BASE_COLLISION") : 0;
        }



        /// <summary>
        /// Adds one facet (x, y, z of three corners) to the solid CreateMachineModel() started.
        /// </summary>
        public unsafe void AddMachineModelFace(double[] corners)
        {
            AddModelFace(CreateModel, corners);
        }



        /// <summary>
        /// Adds one facet (x, y, z of three corners) to the solid CreateLibraryModel() started.
        /// </summary>
        public unsafe void AddLibraryModelFace(double[] corners)
        {
            AddModelFace(LibraryCreateModel, corners);
        }



        private static unsafe void AddModelFace(_prim* model, double[] corners)
        {
            TriangleFace f;
            for (int i = 0; i < 9; i++)
                f.Points[i] = corners[i];
            Module1.LiTriangleSolidAddFace(model, &f);
        }



        /// <summary>
        /// The machine's counterpart of DoAfterLibraryLoadCommands: each node's offsets and
        /// rotations move and turn the solids of its subtree, then the OFS and ROT keys go unless
        /// they are variables. Tools, stocks and runtime objects place themselves by their OFS+
        /// offsets; any other node, such as the copy of a device, is moved by them here. A node's
        /// BoundingBox is taken once its subtree is in place.
        /// </summary>
        public unsafe void DoAfterLoadCommands(MCHTreeNode node)
        {
            double px = 0, py = 0, pz = 0;
            node.Cfg.GetOffsetValues(ref px, ref py, ref pz, !(node.IsTool || node.IsStock || node.IsRuntimeObject), true);
            double[] rot = { node.Cfg.TryGetDoubleValue("ROTX"), node.Cfg.TryGetDoubleValue("ROTY"), node.Cfg.TryGetDoubleValue("ROTZ") };
            // A rotary axis took the rotation about its own kind (RX, RY, RZ) as its zero position.
            string s = null;
            if (node.MchAxis != null && !node.MchAxis.Linear && (node.Cfg.TryGetValue("PLC_R", ref s) || node.Cfg.TryGetValue("VAR_R", ref s)) && s.Split('/').Length > 1)
                rot["XYZ".IndexOf(s.Split('/')[1][1])] = 0;
            TransformMachineSolids(node, px, py, pz, rot[0], rot[1], rot[2]);
            node.Cfg.RemoveOffsetsAndRotationsIfNotVariable();
            foreach (MCHTreeNode n in node.Nodes)
                DoAfterLoadCommands(n);
            bool any = false;
            if (node.Assembly != null)
                AddModelBounds(node.Assembly, ref node.BoundingBox, ref any);
            node.BoundingBox.CalculateCenter();
        }



        /// <summary>
        /// Adds the world bounds of the assembly's solids and of those below it to box, the first
        /// one setting it; dummies are left out, so the box is that of the models. The centre is
        /// left to the caller.
        /// </summary>
        private static unsafe void AddModelBounds(void* assembly, ref BoxExtents box, ref bool any)
        {
            double* b = stackalloc double[6];
            double* e = stackalloc double[6];
            for (_LtSessionPrim* sp = Module1.LiViAssemblyGetFirstSolid(assembly); sp != null; sp = Module1.LiViSolidGetNextInAssembly(sp))
            {
                SessionPrimData* data = Module1.GetSessionPrimData(sp);
                if (data != null && data->dummy != 0)
                    continue;
                _prim* p = Module1.LiPrimitiveSolidExtract(sp);
                // The kernel gives min x, y, z then max x, y, z; BoxExtents reads min and max per axis.
                if (CommonFunctions.GetSolidBounds(p, b))
                {
                    for (int i = 0; i < 3; i++)
                    {
                        e[2 * i] = b[i];
                        e[2 * i + 1] = b[i + 3];
                    }
                    if (any)
                        box.Union(e);
                    else
                        box.Set(e);
                    any = true;
                }
                Module1.MwPrimitiveDestroy(p);
            }
            for (void* a = Module1.LiViAssemblyGetFirstChild(assembly); a != null; a = Module1.LiViAssemblyGetNextChild(a))
                AddModelBounds(a, ref box, ref any);
        }



        /// <summary>
        /// The move comes before the rotation, as for the library solids.
        /// </summary>
        private unsafe void TransformMachineSolids(MCHTreeNode node, double px, double py, double pz, double rx, double ry, double rz)
        {
            if (px == 0 && py == 0 && pz == 0 && rx == 0 && ry == 0 && rz == 0)
                return;
            if (node.Assembly != null)
            {
                for (_LtSessionPrim* sp = Module1.LiViAssemblyGetFirstSolid(node.Assembly); sp != null; sp = Module1.LiViSolidGetNextInAssembly(sp))
                {
                    _prim* p = CommonFunctions.GetPrimFromSessionSolid(sp);
                    CommonFunctions.MoveSolid(p, px, py, pz);
                    CommonFunctions.RotateSolid(p, rx, ry, rz);
                }
            }
            foreach (MCHTreeNode n in node.Nodes)
                TransformMachineSolids(n, px, py, pz, rx, ry, rz);
        }



        /// <summary>
        /// A PLC_W node without MENU: "address[/RRGGBB]", the colour shown while pressed. The node
        /// gets its own copy of its material, which a click recolours.
        /// </summary>
        private unsafe void AddClickObjectFromNode(string line, MCHTreeNode node)
        {
            ClickObject res = new ClickObject();
            MemoryManager.SetAsWriteAddress();
            MemoryManager.GetAddressAndType(CommonFunctions.ExtractStringFromOptions(ref line), ref res.memAddress);
            if (line != "")
                res.SetClickedColour(line);
            if (node.Material != null)
            {
                float* col = stackalloc float[3];
                GetMaterialColour(node.Material.Material, col);
                res.SetOriginalColour(col[0], col[1], col[2]);
                res.Material = new NodeMaterial(Module1.MwMaterialCreate(1, (uint)node.Material.Transparency), node.Material.Transparency);
                Module1.MwMaterialSetColour(res.Material.Material, col);
                node.Material = res.Material;
            }
            res.Assembly = node.Assembly;
            ClickObjects.Add(res);
        }



        /// <summary>
        /// Fits the view to the whole machine.
        /// </summary>
        public unsafe void ViewFit()
        {
            double* b = stackalloc double[6];
            float* f = stackalloc float[6];
            Monitor.Enter(ViewLock);
            try
            {
                if (mchTree.Root.Assembly != null && Module1.LiViAssemblyGetBounds(mchTree.Root.Assembly, b, 1) == 0)
                {
                    for (int i = 0; i < 6; i++)
                        f[i] = (float)b[i];
                    Module1.MwViewFit(View, f);
                }
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
        }



        /// <summary>
        /// An isometric view from front right above, orthographic or perspective as
        /// OrthographicView says.
        /// </summary>
        public unsafe void ResetToDefaultView()
        {
            float* eye = stackalloc float[] { 1000, -1000, 1000 };
            float* target = stackalloc float[] { 0, 0, 0 };
            float* up = stackalloc float[] { 0, 0, 1 };
            Monitor.Enter(ViewLock);
            try
            {
                Module1.MwViewSetPinhole(View, eye, target, up, OrthographicView ? 0u : 1u, 45);
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
        }



        private unsafe void DestroyXYZAxes()
        {
            if (XYZ_AxesSessionSolids != null)
                Module1.LiSessionRemovePrim(XYZ_AxesSessionSolids);
            else if (XYZ_AxesSolids != null)
                Module1.MwPrimitiveDestroy(XYZ_AxesSolids);
            XYZ_AxesSessionSolids = null;
            XYZ_AxesSolids = null;
        }



        /// <summary>
        /// Moves the view for a mouse drag of (dx, dy) pixels: pans after SetPanning, orbits a
        /// degree per pixel after SetRotating, and does nothing after ClearMouseEvent.
        /// </summary>
        public unsafe void ViewMouseMove(int dx, int dy)
        {
            Monitor.Enter(ViewLock);
            try
            {
                if (ViewPanning)
                    Module1.MwViewTrack(View, dx, -dy, 0);
                else if (ViewRotating)
                    Module1.MwViewOrbit(View, dx, dy);
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
        }



        /// <summary>
        /// Picks the solid under the pixel (x, y). The hit point becomes the current point
        /// (SelectedPoints[0]); a click object on the solid's assembly toggles, takes its pressed
        /// or original colour and writes its state. False when nothing is hit.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool PickPoint(int x, int y)
        {
            double* px = stackalloc double[] { x, y };
            double* hit = stackalloc double[3];
            float* col = stackalloc float[3];
            Monitor.Enter(ViewLock);
            try
            {
                _LtSessionPrim* sp = (_LtSessionPrim*)Module1.LiViSolidPick(Viewport, px, hit, 0, 0, 0, 0);
                if (sp == null)
                    return false;
                SelectedPoints[0].Set(hit[0], hit[1], hit[2]);
                void* assembly = Module1.LiViSolidGetAssembly(sp);
                foreach (ClickObject co in ClickObjects)
                {
                    if (co.Assembly == assembly)
                    {
                        co.ChangeStatus();
                        if (co.Pressed)
                            co.GetClickedColour(col);
                        else
                            co.GetOriginalColour(col);
                        if (co.Material != null)
                            Module1.MwMaterialSetColour(co.Material.Material, col);
                        MemoryManager.SetValue(ref co.memAddress);
                    }
                }
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
            return true;
        }



        /// <summary>
        /// Goes through the clash list of the last cut. A clash counts between two solids that
        /// both have a collision group and share none; a solid hidden with HIDDEN_NO_COLLISION has
        /// none. Both solids take the clash material until ResetDynamicCollisionColors.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool PerformClash()
        {
            bool res = false;
            _data a = default(_data);
            _data b = default(_data);
            Monitor.Enter(ViewLock);
            try
            {
                void* list = Module1.LiClashListGet(Session);
                for (void* c = list != null ? Module1.LiClashListGetFirstClash(list) : null; c != null; c = Module1.LiClashGetNextClash(c))
                {
                    Module1.LiClashGetProperty(c, 1, &a);
                    Module1.LiClashGetProperty(c, 2, &b);
                    SessionPrimData* da = Module1.GetSessionPrimData(a.p);
                    SessionPrimData* db = Module1.GetSessionPrimData(b.p);
                    if (HasCollisionGroup(da) && HasCollisionGroup(db) && !ShareCollisionGroup(da, db))
                    {
                        SetClashColour(da);
                        SetClashColour(db);
                        res = true;
                    }
                }
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
            return res;
        }



        private unsafe bool HasCollisionGroup(SessionPrimData* d)
        {
            if (d == null || (d->group1 == 0 && d->group2 == 0))
                return false;
            bool visible = true;
            RuntimeSolid.GetVisible(Viewport, d->prim, ref visible);
            return !d->hidden || visible;
        }



        private static unsafe bool ShareCollisionGroup(SessionPrimData* a, SessionPrimData* b)
        {
            for (int i = 0; i < 2; i++)
            {
                if (a->collGrp[i] != 0 && (a->collGrp[i] == b->collGrp[0] || a->collGrp[i] == b->collGrp[1]))
                    return true;
            }
            return false;
        }



        private unsafe void SetClashColour(SessionPrimData* d)
        {
            IntPtr p = new IntPtr(d);
            if (d == null || mchTree.ClashMaterial.Material == null || DynamicCollisionList.Contains(p))
                return;
            _data m = default(_data);
            m.type = 11;
            m.p = mchTree.ClashMaterial.Material;
            Module1.LiSessionPrimSetProperty(d->prim, Module1.MaterialProperty, &m);
            DynamicCollisionList.Add(p);
        }



        /// <summary>
        /// While a stock's RAPID_COLLISION address reads 1, a tool touching the stock is a
        /// collision, coloured as a clash.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool PerformRapidCollisionsCheck()
        {
            bool res = false;
            foreach (Stock st in Stocks)
            {
                if (!st.RapidCollisions.Enabled || st.SessionSolid == null)
                    continue;
                MemoryManager.GetValue(ref st.RapidCollisions);
                if (st.RapidCollisions.ActVal != 1)
                    continue;
                foreach (Tool tl in Tools)
                {
                    if (tl.SessionSolid != null && Module1.LiViSolidPairClash(tl.SessionSolid, st.SessionSolid) != 0)
                    {
                        SetClashColour(Module1.GetSessionPrimData(tl.SessionSolid));
                        SetClashColour(Module1.GetSessionPrimData(st.SessionSolid));
                        res = true;
                    }
                }
            }
            return res;
        }



        /// <summary>
        /// Writes the drawable's image as CollisionImageNumber.bmp into CollisionImagesPath, in a
        /// yyyy-MM-dd subfolder when CollisionsUseDateSubFolders, then advances the number.
        /// </summary>
        private unsafe void SaveScreenShotToFile()
        {
            string dir = CollisionImagesPath;
            if (CollisionsUseDateSubFolders)
                dir = Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (dir != "")
                Directory.CreateDirectory(dir);
            IntPtr fn = Marshal.StringToHGlobalAnsi(Path.Combine(dir, CollisionImageNumber + ".bmp"));
            IntPtr format = Marshal.StringToHGlobalAnsi("bmp");
            Monitor.Enter(ViewLock);
            try
            {
                _image* img = Module1.LiImageCreateFromDrawable(Drawable);
                _iobuf* f = Module1.MwFileOpen((sbyte*)fn.ToPointer(), 2);
                if (img != null && f != null)
                    Module1.MwImageWriteToFile(img, f, (sbyte*)format.ToPointer());
                if (f != null)
                    Module1.MwFileClose(f);
                if (img != null)
                    Module1.MwImageDestroy(img);
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
            Marshal.FreeHGlobal(fn);
            Marshal.FreeHGlobal(format);
            CollisionImageNumber++;
        }
    }
}
