/*
 * Turns machine and library configuration trees into a native graphics scene and drives it from
 * controller memory. Loading runs in a fixed order. LoadMachineTreeFromCfg builds assemblies,
 * materials and command objects (axes, tools, stocks, runtime, visible, linked, ID and
 * special-function objects, and buttons). Model files pass through CreateModel or
 * LibraryCreateModel onto nodes, and CreateMachineAxes then binds axes to solids. Each
 * DoSimulation cycle reads memory through MemoryManager, updates those objects, moves the axes and
 * runs the cut, while the public request fields name database files that rebuild ID objects and
 * library devices. ViewLock guards rendering and many native scene edits, and DestroyEngine
 * releases everything.
 */
using System.Collections.Generic;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace XSimGph
{
    public partial class MWEngine : IDisposable
    {
        /// <summary>
        /// Native view, viewport, drawable and session handles. DestroyEngine releases all four
        /// only after every object that uses the session has been destroyed.
        /// </summary>
        private unsafe _view_config* View;
        private unsafe void* Viewport;
        private unsafe _LtDrawable* Drawable;
        private unsafe void* Session;
        /// <summary>
        /// Renderer code chosen by SetRenderMode and passed to every LiDrawableRender call in
        /// Display.
        /// </summary>
        private uint RenderMode;
        /// <summary>
        /// Prim being built for the machine tree. CreateMachineModel, CreateCopyFromObjects and
        /// CreateDevicesOfNode set it, then hand it to FinishMachineModel, which attaches it to a
        /// node; when that fails, the public overload destroys it.
        /// </summary>
        private unsafe _prim* CreateModel;
        /// <summary>
        /// Library counterpart of CreateModel. CreateLibraryModel fills it, and FinishLibraryModel
        /// either stores it in stlLibBuffer or destroys it.
        /// </summary>
        private unsafe _prim* LibraryCreateModel;
        private unsafe void* CreateDummyTransform;
        /// <summary>
        /// Machine tree. Its Materials dictionary also serves the library tree, because
        /// CreateAndAssingMaterials always looks materials up in mchTree.
        /// </summary>
        private MachineTree.MCHTree mchTree;
        /// <summary>
        /// Library tree. CreateDevices copies its nodes under the device holders of mchTree.
        /// </summary>
        private MachineTree.MCHTree libTree;
        private XSimXlg.XilogManager xilogManager;
        /// <summary>
        /// Emptied and refilled with the tools database's model names each time
        /// UpdateXilogToolsDatabase runs.
        /// </summary>
        private StlBuffer stlBuffer;
        /// <summary>
        /// Library solids keyed by the name given to FinishLibraryModel. MoveLibrarySolids,
        /// RotateLibrarySolids and CreateDevicesOfNode look them up by node name.
        /// </summary>
        private StlBuffer stlLibBuffer;
        private bool OrthographicView;
        /// <summary>
        /// Set by SetOrthographic while simulating. DoSimulation resets the view at the start of
        /// its next cycle and then clears the flag.
        /// </summary>
        private bool OrthographicViewChangeRequest;
        /// <summary>
        /// When true, FinishLibraryModel cleans every library solid, not only those on CLEAN nodes.
        /// </summary>
        private bool CleanSolidsWhileLoadingModel;
        /// <summary>
        /// Axes of both trees. AddAxisFromString appends, RemoveLibraryCommands removes device
        /// axes, UpdateAxes reads and moves them, and DestroyAxes empties the list.
        /// </summary>
        private List<MCHAxis> mchAxes;
        private List<Tool> Tools;
        private List<Stock> Stocks;
        private List<VisibleObject> VisibleObjects;
        private List<RuntimeObject> RuntimeObjects;
        private List<LinkedObject> LinkedObjects;
        /// <summary>
        /// The order of this list defines the 1-based tags used by every ExecuteCommandButton
        /// overload and by the light-button enumeration.
        /// </summary>
        private List<CommandButton> CommandButtons;
        /// <summary>
        /// Buttons that have a PLC_R read address. Each of them is also stored in CommandButtons.
        /// </summary>
        private List<CommandButton> LightButtons;
        private List<ShowHideButton> ShowHideButtons;
        private List<ClickObject> ClickObjects;
        private List<IdObject> IdObjects;
        private List<SpecialFunctionObject> SpecialFunctionObjects;
        /// <summary>
        /// Node for each STOCK_HOLDER ID. SwapStockIdObject moves workpiece solids into the
        /// assemblies of these nodes.
        /// </summary>
        private Dictionary<int, MCHTreeNode> StocksHolders;
        /// <summary>
        /// Node for each DEVICE_HOLDER ID. CreateDevices replaces each holder's children with a
        /// library device.
        /// </summary>
        private Dictionary<int, MCHTreeNode> DevicesHolders;
        private string CollisionImagesPath;
        /// <summary>
        /// Screenshot image number that WriteCollisionIndex writes and GetCollisionIndex returns.
        /// </summary>
        private int CollisionImageNumber;
        /// <summary>
        /// Write address that receives CollisionImageNumber. It is written only when it is enabled.
        /// </summary>
        private XSimMem.MemoryAddress CollisionIndex;
        /// <summary>
        /// Native prim-data pointers. ResetDynamicCollisionColors restores each one's material and
        /// then removes it, at the end of a cycle with a screenshot request.
        /// </summary>
        private List<IntPtr> DynamicCollisionList;
        private bool CollisionsUseDateSubFolders;
        /// <summary>
        /// Cursors for the First/Next enumeration of command, light and show/hide buttons.
        /// </summary>
        private int CommandButtonsIndex;
        private int LightButtonsIndex;
        private int ShowHideButtonsIndex;
        private bool ViewPanning;
        private bool ViewRotating;
        private bool MachineMode;
        /// <summary>
        /// Set when a show/hide button shows an assembly, so the next UpdateVisibleObjects
        /// reapplies every PLC_V state. That method clears it.
        /// </summary>
        private bool ForceVisibleObjectsRefresh;
        /// <summary>
        /// Shared lock passed to tools, stocks, runtime objects, MW loading and special functions.
        /// Display, ViewZoom, axis creation, the cut and STL stock loading hold it.
        /// </summary>
        private object ViewLock;
        private unsafe _prim* XYZ_AxesSolids;
        private unsafe _LtSessionPrim* XYZ_AxesSessionSolids;
        /// <summary>
        /// Slot 0 holds the current point. Stored points use the slots from 1 on.
        /// </summary>
        private Double3dPoint[] SelectedPoints;
        public XSimMem.MemManager MemoryManager;
        public bool ModelLoaded;
        public bool LibraryLoaded;
        /// <summary>
        /// While true, Refresh and SetOrthographic leave drawing and view resets to DoSimulation.
        /// </summary>
        public bool Simulating;
        public bool Busy;
        public bool AxesCreated;
        public bool BufferRead;
        public bool XilogEnabled;
        /// <summary>
        /// Number of consecutive cycles without axis motion, capped at 100.
        /// </summary>
        public int SimIdle;
        /// <summary>
        /// Set by SetCollisionsData according to whether the image path is non-empty.
        /// </summary>
        public bool ScreenShotsEnabled;
        /// <summary>
        /// Raised by the rapid-collision and clash checks. DoSimulation consumes it at the end of
        /// the same cycle.
        /// </summary>
        public bool ScreenShotRequest;
        /// <summary>
        /// Raised by UpdateLightButtons whenever a light button's read value changes. Nothing in
        /// this class clears it.
        /// </summary>
        public bool LightButtonsChanged;
        /// <summary>
        /// Pending database file names. In a cycle with XilogEnabled, UpdateIdObjects and
        /// UpdateXilogVariables apply a non-empty name and then clear it. The devices request also
        /// waits for LibraryLoaded.
        /// </summary>
        public string RequestXilogToolsDatabaseUpdate;
        public string RequestXilogDevicesDatabaseUpdate;
        /// <summary>
        /// Queued workpiece database files. Only while XilogEnabled, they are applied one per cycle
        /// from the front of the list.
        /// </summary>
        public List<string> RequestXilogWorkpiecesDatabaseUpdates;
        public string RequestXilogVariablesDatabaseUpdate;



        /// <summary>
        /// Parses an axis line of the form address/TYPErange[/CXn][/CYn][/CZn][/divider]. Example:
        /// ".../PX/CX10/CY5/1000" gives a linear X axis with Ox raised by 10, Oy raised by 5 and
        /// Kdiv set to 1000. The axis is added to mchAxes before the line is checked.
        /// </summary>
        private unsafe MCHAxis AddAxisFromString(string line,MachineConfiguration cfg, [MarshalAs(UnmanagedType.U1)] bool isFromVariable)
        {
            int cntr;
            MCHAxis res;
            String s;
            String vector=null;
            res = new MCHAxis();
            mchAxes.Add(res);
            String[] strs = line.Split('/');
            if (strs.Length < 2)
            {
                // A line without a '/' returns null, and the caller stores that as the node's
                // axis. The entry already added to mchAxes stays there.
                return null;
            }
             // A VAR_R axis takes its position from a named database variable instead of
             // controller memory. The quotes are stripped from the name.
             if (!isFromVariable)  
                 MemoryManager.GetAddressAndType(strs[0], ref res.memAddress);
             else
             {
                 res.IsFromVariable = true;
                 res.VariableName = strs[0].Replace("\"", "");
             }

            // Library objects use addresses relative to BASE_ADDRESS. The holder stores that base
            // address in AddDeviceHolderFromNode and TransmitLibraryFlags copies it down.
            if (cfg.ContainsKey("LIBRARY_OBJECT"))
            {
                // Example: BASE_ADDRESS 200 and a decoded address of 16 give an axis address of
                // 216.
                res.memAddress.Address = cfg.TryGetIntValue("BASE_ADDRESS") + res.memAddress.Address;
            }

            // The first two characters are the axis kind. The rest of the field, possibly empty,
            // is the memory range.
            s = strs[1].Substring(0, 2);
            strs[1] = strs[1].Remove(0, 2);
            // Kinds other than PX, PY, PZ, RX, RY and RZ match no branch and leave the axis as
            // MCHAxis created it. The range and the options below still apply to it.
            if (s =="PX" )
            {
                res.SetLinearAxisX();
                // Linear and rotary axes on the same letter read the same VECTOR key into Vx, Vy
                // and Vz. When the key is missing, those fields are left unchanged.
                if (cfg.TryGetValue("VECTORX",ref vector ))
                    cfg.SplitVectorValues(vector, ref res.Vx, ref res.Vy, ref res.Vz );
            }
            else if (s == "PY")
            {
                res.SetLinearAxisY();
                if (cfg.TryGetValue("VECTORY", ref vector))
                    cfg.SplitVectorValues(vector, ref res.Vx, ref res.Vy, ref res.Vz);
            }
            else if (s == "PZ")
            {
                res.SetLinearAxisZ();
                if (cfg.TryGetValue("VECTORZ", ref vector))
                    cfg.SplitVectorValues(vector, ref res.Vx, ref res.Vy, ref res.Vz);
            }
            else if (s == "RX")
            {
                res.SetRotaryAxisX();
                 if (cfg.TryGetValue("VECTORX",ref vector ))
                    cfg.SplitVectorValues(vector, ref res.Vx, ref res.Vy, ref res.Vz);
                // Rotary axes also take their zero position from the node's ROT key of the same
                // letter.
                res.ZeroPos = cfg.TryGetDoubleValue("ROTX");
            }
            else if (s == "RY")
            {
                res.SetRotaryAxisY();
                if (cfg.TryGetValue("VECTORY",ref vector ))
                    cfg.SplitVectorValues(vector, ref res.Vx, ref res.Vy, ref res.Vz);
                res.ZeroPos = cfg.TryGetDoubleValue("ROTY");
            }
            else if (s == "RZ")
            {
                res.SetRotaryAxisZ();
                if (cfg.TryGetValue("VECTORZ",ref vector ))
                    cfg.SplitVectorValues(vector, ref res.Vx, ref res.Vy, ref res.Vz);
                res.ZeroPos = cfg.TryGetDoubleValue("ROTZ");
            }
            //
            if (strs[1] != "")
            {
                // A valid range switches the address to the range-based divider.
                if (res.memRange.Set(strs[1]))
                {
                    res.memAddress.SetDividerForRange();
                }
            }
            // The fields from index 2 on are optional offsets and dividers, read in order.
            cntr = strs.Length;
            if (cntr >= 3)
            {
                cntr = 2;
                if (2 < strs.Length)
                {
                    do
                    {
                        // Tokens of two characters or fewer never match CX, CY or CZ, so they fall
                        // through to the divider branch.
                        if (strs[cntr].Length > 2)
                        {
                            // Only the two-character prefix is compared below. The number after it
                            // is parsed with the invariant culture, so the decimal separator is
                            // always a point.
                            s = strs[cntr].Substring(0, 2);
                        }
                        else
                        {
                            s = "";
                        }
                        // Example: the options CX4 and CX-1 add 3 to Ox in total.
                        if (s == "CX")
                        {
                            // Offsets are added to any value already present, so repeated CX
                            // tokens accumulate.
                            res.Ox += Convert.ToDouble(strs[cntr].Remove(0, 2), System.Globalization.NumberFormatInfo.InvariantInfo);
                        }
                        else if (s == "CY")
                        {
                            res.Oy += Convert.ToDouble(strs[cntr].Remove(0, 2), System.Globalization.NumberFormatInfo.InvariantInfo);
                        }
                        else if (s == "CZ")
                        {
                            res.Oz += Convert.ToDouble(strs[cntr].Remove(0, 2), System.Globalization.NumberFormatInfo.InvariantInfo);
                        }
                        else
                        {
                            // Any token that is not an offset is read as the divider. With several
                            // such tokens, the last one wins.
                            res.memAddress.Kdiv = Convert.ToDouble(strs[cntr], System.Globalization.NumberFormatInfo.InvariantInfo);
                        }
                        cntr++;
                    } while (cntr < strs.Length);
                }
            }
            return res;
        }
        
        
        /// <summary>
        /// Builds a tool from its node's configuration. A size field can be either a memory address
        /// or a literal. For X, the literal is a diameter and is halved into Radius; for Z, it is
        /// the length.
        /// </summary>
        private unsafe Tool AddToolFromNode(string line, MCHTreeNode node)
        {
            Tool res;
            String s = null;
            // The tool joins Tools before its settings are parsed. A parse failure below therefore
            // leaves it in the list with the values set so far.
            res = new Tool(ViewLock);
            Tools.Add(res);
            // Selects read mode before the size addresses below are decoded. Write addresses
            // elsewhere in this class follow SetAsWriteAddress instead.
            MemoryManager.SetAsReadAddress();
            if (node.Cfg.TryGetValue("PLC_SX", ref s))
            {
                // GetAddressAndTypeAndDivider returns false when the text is not taken as an
                // address, and the text is then parsed as a literal size.
                if (!MemoryManager.GetAddressAndTypeAndDivider(ref s, ref res.RuntimeSizes.X))
                {
        
                    // PLC_SX gives a diameter: 20 becomes Radius 10.
                    res.Radius = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo) * 0.5;
                }
            }
            // A literal PLC_SY value is not stored anywhere. The Y size is used only as a memory
            // address.
            if (node.Cfg.TryGetValue("PLC_SY", ref s))
            {
                MemoryManager.GetAddressAndTypeAndDivider(ref s, ref res.RuntimeSizes.Y);
            }
            if (node.Cfg.TryGetValue("PLC_SZ", ref s))
            {
                if (!MemoryManager.GetAddressAndTypeAndDivider(ref s, ref res.RuntimeSizes.Z))
                {
        
                    res.Length = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            }
            // TOLLERANCE wins when both spellings are present. TOLL is consulted only when
            // TOLLERANCE is missing.
            if (node.Cfg.TryGetValue("TOLLERANCE", ref s) || node.Cfg.TryGetValue("TOLL", ref s))
            {
                res.Tollerance = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            // Either OFS_PCENTER or POFS sets the flag.
            res.UseParentCenter = node.Cfg.ContainsKey("OFS_PCENTER") || node.Cfg.ContainsKey("POFS");
            res.ParentDirAndPos = node.Cfg.ContainsKey("PARENT_DIR_AND_POS");
            // CYL is read after PLC_SX and PLC_SZ, so its values replace their literals. An empty
            // value, or a field count other than two, leaves them as they were.
            if (node.Cfg.TryGetValue("CYL", ref s))
            {
                if (s != "")
                {
                    String[] strs = s.Split('/');
                    if (strs.Length == 2)
                    {
                        // CYL is "diameter/length". Example: "20/-50" gives Radius 10 and Length
                        // 50, and the minus sign sets the Z NegPrefix.
                        res.Radius = Math.Abs(Convert.ToDouble(strs[0], System.Globalization.NumberFormatInfo.InvariantInfo)) * 0.5;
                        res.Length = Math.Abs(Convert.ToDouble(strs[1], System.Globalization.NumberFormatInfo.InvariantInfo));
                        res.RuntimeSizes.Z.NegPrefix = (strs[1].IndexOf("-") == 0);
                    }
                }
            }
            // The tool takes the node's material, which CreateAndAssingMaterials assigned before
            // any command was created.
            res.Material = node.Material;
            // The CUT_COL name is looked up in the shared materials. CreateAndAssingMaterials has
            // already added any CUT_COL material that was missing.
            if (node.Cfg.TryGetValue("CUT_COL", ref s))
            {
                mchTree.Materials.TryGetValue(s, out res.CutMaterial);
            }
            // With "1" as the default, a bare COLLISION key puts the tool in group 1.
            // ExtractStringFromOptions takes the leading part of the value, and Convert.ToInt16
            // throws for values above 32767.
            if (node.Cfg.TryGetValue("COLLISION", ref s, "1"))
            {
                res.CollisionGroup1 = Convert.ToInt16(CommonFunctions.ExtractStringFromOptions(ref s), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            if (node.Cfg.TryGetValue("SECOND_COLLISION", ref s, "1"))
            {
                res.CollisionGroup2 = Convert.ToInt16(CommonFunctions.ExtractStringFromOptions(ref s), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            // HIDDEN_NO_COLLISION is read only when at least one collision group is non-zero.
            if (res.CollisionGroup1 != 0 || res.CollisionGroup2 != 0)
            {
                res.HiddenNoCollision = (node.Cfg.ContainsKey("HIDDEN_NO_COLLISION"));
            }
            // Offsets, no-rotation offsets and additional rotations are read from the node
            // configuration, including any values that ID handling wrote there.
            node.Cfg.GetOffsetValues(ref res.Ox, ref res.Oy, ref res.Oz, true, false);
            node.Cfg.GetNoRotOffsets(ref res.NoRotOx, ref res.NoRotOy, ref res.NoRotOz);
            res.UseAdditionalRotations = node.Cfg.GetAdditionalRotations(ref res.Rx, ref res.Ry, ref res.Rz);
            // Every PLC_R entry is decoded into the same RuntimePosition, so several entries can
            // each set a different component.
            if (node.Cfg.TryGetFirstValue("PLC_R",ref s))
            {
                do
                {
                    MemoryManager.DecodePlcRPositionCommand(s, ref res.RuntimePosition);
                } while (node.Cfg.TryGetNextValue("PLC_R", ref s));
            }
            // BALLEND_TOOL is checked first, so it wins over BULLNOSE_TOOL. With neither key, Type
            // keeps its initial value.
            if (node.Cfg.ContainsKey("BALLEND_TOOL"))
                res.Type = ToolType.BallendTool;
            else if (node.Cfg.ContainsKey("BULLNOSE_TOOL"))
                res.Type = ToolType.BullnoseTool;
            res.SetAssembly(node.Assembly);
            // The dummy solid is created after SetAssembly so it is attached to the node's
            // assembly.
            res.DummySolid = GetOrCreateDummyGeometry(res.Assembly,res.Material,node.Cfg,true);
            // The tool is also reachable through Tools. CreateCommands ignores the return value.
            return res;
        }



        /// <summary>
        /// Builds a Stock for a STOCK node, or for an ID node when CreateStockIdObject calls it
        /// with an empty line. The line is the reload address. Unlike tools, literal PLC_SX, PLC_SY
        /// and PLC_SZ values are plain extents stored in Dx, Dy and Dz, and all three sizes accept
        /// literals. The stock also takes reference sides, tolerances, collision groups, offsets,
        /// its ID, runtime position, split and chip options and a cylinder shape from the node.
        /// </summary>
        private unsafe Stock AddStockFromNode(string line, MCHTreeNode node)
        {
            Stock res;
            String s = null;
            double x;
            res = new Stock(ViewLock);
            // Added to Stocks at once, so UpdateStocks and PerformStockSplit see it from the next
            // cycle on.
            Stocks.Add(res);
            MemoryManager.SetAsReadAddress();
            // An empty line, as passed by CreateStockIdObject, leaves the stock without a reload
            // address.
            if (line != "")
                MemoryManager.GetAddressAndType(line, ref res.Reload);
            // Each size is either a memory address that is read every cycle into RuntimeSizes, or
            // a fixed extent.
            if (node.Cfg.TryGetValue("PLC_SX",ref s))
            {
                if (!MemoryManager.GetAddressAndTypeAndDivider(ref s,ref res.RuntimeSizes.X))
                {
         
                    res.Dx = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            }
            if (node.Cfg.TryGetValue("PLC_SY",ref s))
            {
                if (!MemoryManager.GetAddressAndTypeAndDivider(ref s,ref res.RuntimeSizes.Y))
                {
        
                    res.Dy = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            }
            if (node.Cfg.TryGetValue("PLC_SZ",ref s))
            {
                if (!MemoryManager.GetAddressAndTypeAndDivider(ref s,ref res.RuntimeSizes.Z))
                {
        
                    res.Dz = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            }
            // These flags mark the reference side of each size as its far end, through NegPrefix.
            if (node.Cfg.ContainsKey("RIGHT_REF_X"))
            {
                res.RuntimeSizes.X.NegPrefix = true;
            }
            if (node.Cfg.ContainsKey("TOP_REF_Y"))
            {
                res.RuntimeSizes.Y.NegPrefix = true;
            }
            if (node.Cfg.ContainsKey("UP_REF_Z"))
            {
                res.RuntimeSizes.Z.NegPrefix = true;
            }
            // Same tolerance rule as for tools: TOLLERANCE first, then TOLL.
            if (node.Cfg.TryGetValue("TOLLERANCE", ref s) || node.Cfg.TryGetValue("TOLL", ref s))
            {
                res.Tollerance = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            NodeMaterial material = node.Material;
            res.Material = material;
            if (material != null)
            {
                // node.Material comes from the shared Materials dictionary. This edge tolerance
                // therefore applies to every node that uses the same material.
                material.EdgesTollerance = 80;
            }
            if (node.Cfg.TryGetValue("COLLISION", ref s, "1"))
            {
                res.CollisionGroup1 = Convert.ToInt16(CommonFunctions.ExtractStringFromOptions(ref s), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            if (node.Cfg.TryGetValue("SECOND_COLLISION", ref s, "1"))
            {
                res.CollisionGroup2 = Convert.ToInt16(CommonFunctions.ExtractStringFromOptions(ref s), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            // Hidden-no-collision and the clash tolerance are read only for stocks that belong to
            // a collision group.
            if (res.CollisionGroup1 != 0 || res.CollisionGroup2 != 0)
            {
                res.HiddenNoCollision = (node.Cfg.ContainsKey("HIDDEN_NO_COLLISION"));
                if (node.Cfg.TryGetValue("CLASH_TOLLERANCE", ref s) || node.Cfg.TryGetValue("CLASH_TOLL", ref s))
                    res.ClashTollerance = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            node.Cfg.GetOffsetValues(ref res.Ox, ref res.Oy, ref res.Oz, true, false);
            res.UseAdditionalRotations = node.Cfg.GetAdditionalRotations(ref res.Rx, ref res.Ry, ref res.Rz);
            // ID is parsed with the current culture. A non-zero ID marks a workpiece, and
            // SwapStockIdObject moves or deletes stocks by this number.
            if (node.Cfg.TryGetValue("ID", ref s))
            {
                res.ID = Convert.ToInt32(s);
            }
            // As for tools, each PLC_R entry is decoded into the same RuntimePosition.
            if (node.Cfg.TryGetFirstValue("PLC_R",ref s))
            {
                do
                {
                    MemoryManager.DecodePlcRPositionCommand(s, ref res.RuntimePosition);
                } while (node.Cfg.TryGetNextValue("PLC_R", ref s));
            }
            // The assembly is set before GetOrCreateDummyGeometry below reads res.Assembly.
            res.SetAssembly(node.Assembly);
            // CHECK_SPLIT lets PerformStockSplit turn detached parts into new stocks.
            res.CheckSplit = (node.Cfg.ContainsKey("CHECK_SPLIT"));
            // REMOVE_CHIP defaults to "0". A limit of 0 means PerformStockSplit removes every part
            // except the largest.
            if (node.Cfg.TryGetValue("REMOVE_CHIP", ref s, "0"))
            {
                res.RemoveChip = true;
                res.RemoveChipMaxPercent = Convert.ToDouble(CommonFunctions.ExtractStringFromOptions(ref s), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            res.UseParentCenter = node.Cfg.ContainsKey("OFS_PCENTER") || node.Cfg.ContainsKey("POFS");
            // Either spelling clears RepositionOnUpdate.
            if ( node.Cfg.ContainsKey("NO_REPOS_ON_UPDATE") || node.Cfg.ContainsKey("NO_REPOSITION_ON_UPDATE") )
            {
                res.RepositionOnUpdate = false;
            }
            // A CYL key always makes the stock a cylinder centred in X and Y. An empty value keeps
            // the sizes set above.
            if (node.Cfg.TryGetValue("CYL",ref s))
            {
                res.IsCylinder = true;
                res.Cy = res.Cx = true;
                if (s != "")
                {
                    String[] strs = s.Split('/');
                    if (strs.Length == 2)
                    {
                        x = Math.Abs(Convert.ToDouble(strs[0], System.Globalization.NumberFormatInfo.InvariantInfo));
                        // CYL on a stock is "diameter/height". The diameter goes to both Dx and
                        // Dy, and one sign flag covers both X and Y.
                        res.Dx = res.Dy = x;
                        bool b = (strs[0].IndexOf("-") == 0);
                        res.RuntimeSizes.Y.NegPrefix = res.RuntimeSizes.X.NegPrefix = b;
                        res.Dz = Math.Abs(Convert.ToDouble(strs[1], System.Globalization.NumberFormatInfo.InvariantInfo));
                        res.RuntimeSizes.Z.NegPrefix = (strs[1].IndexOf("-") == 0);
                    }
                }
            }
            // RAPID_COLLISION is decoded in the read mode selected at the top of the method.
            if (node.Cfg.TryGetValue("RAPID_COLLISION", ref s))
            {
                MemoryManager.GetAddressAndType(s, ref res.RapidCollisions);
            }
            // The dummy solid is created last, after the assembly and the material are set.
            res.DummySolid = GetOrCreateDummyGeometry(res.Assembly, res.Material, node.Cfg, true);
            return res;
        }



        /// <summary>
        /// Registers an assembly whose visibility follows a PLC_V read address.
        /// UpdateVisibleObjects shows it for a non-zero value and hides it for zero. CreateCommands
        /// calls this only for nodes that have PLC_V, and the address is read again from the node
        /// rather than taken from line.
        /// </summary>
        private unsafe void AddVisibleObjectFromNode(string line, MCHTreeNode node)
        {
            String s=null;
            VisibleObject res;
            res = new VisibleObject();
            VisibleObjects.Add(res);
            if (node.Cfg.TryGetValue("PLC_V", ref s))
            {
                MemoryManager.SetAsReadAddress();
                MemoryManager.GetAddressAndType(s, ref res.memAddress);
            }
            res.Assembly = node.Assembly;
        }



        /// <summary>
        /// Builds a RuntimeObject for a node whose IsRuntimeObject is set. The geometry comes from
        /// PLC_S* sizes (address or literal), or from CYL or BOX together with model offsets and
        /// rotations. The position comes from PLC_R entries with ranges. UPDATE gives the reload
        /// address that UpdateRuntimeObjects reads.
        /// </summary>
        private unsafe RuntimeObject AddRuntimeObjectFromNode(MCHTreeNode node)
        {
            String s=null;
            RuntimeObject res;
            res = new RuntimeObject(ViewLock);
            RuntimeObjects.Add(res);
            MemoryManager.SetAsReadAddress();
            if (node.Cfg.TryGetValue("UPDATE", ref s))
            {
                MemoryManager.GetAddressAndType(s, ref res.Reload);
            }
            if (node.Cfg.TryGetValue("PLC_SX",ref s))
            {
                if (!MemoryManager.GetAddressAndTypeAndDivider(ref s, ref res.RuntimeSizes.X))
                {
        
                    res.Dx = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            }
            if (node.Cfg.TryGetValue("PLC_SY",ref s))
            {
                if (!MemoryManager.GetAddressAndTypeAndDivider(ref s, ref res.RuntimeSizes.Y))
                {
        
                    res.Dy = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            }
            if (node.Cfg.TryGetValue("PLC_SZ",ref s))
            {
                if (!MemoryManager.GetAddressAndTypeAndDivider(ref s, ref res.RuntimeSizes.Z))
                {
        
                    res.Dz = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
            }
            if (node.Cfg.TryGetValue("TOLLERANCE", ref s) || node.Cfg.TryGetValue("TOLL", ref s))
            {
                res.Tollerance = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            // Material, collision groups and clash tolerance follow the same rules as for stocks.
            res.Material = node.Material;
            if (node.Cfg.TryGetValue("COLLISION", ref s, "1"))
            {
                res.CollisionGroup1 = Convert.ToInt16(CommonFunctions.ExtractStringFromOptions(ref s), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            if (node.Cfg.TryGetValue("SECOND_COLLISION", ref s, "1"))
            {
                res.CollisionGroup2 = Convert.ToInt16(CommonFunctions.ExtractStringFromOptions(ref s), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            if (res.CollisionGroup1 != 0 || res.CollisionGroup2 != 0)
            {
                res.HiddenNoCollision = (node.Cfg.ContainsKey("HIDDEN_NO_COLLISION"));
                if (node.Cfg.TryGetValue("CLASH_TOLLERANCE", ref s) || node.Cfg.TryGetValue("CLASH_TOLL", ref s))
                    res.ClashTollerance = Convert.ToDouble(s, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            node.Cfg.GetOffsetValues(ref res.Ox, ref res.Oy, ref res.Oz, true, false);
            node.Cfg.GetNoRotOffsets(ref res.NoRotOx, ref res.NoRotOy, ref res.NoRotOz);
            res.UseAdditionalRotations = node.Cfg.GetAdditionalRotations(ref res.Rx, ref res.Ry, ref res.Rz);
            // Example: an additional X rotation of 90 and a fixed X rotation of 45 give Rx 135.
            double pr_x = 0, pr_y = 0, pr_z = 0;
            // Fixed rotations are added on top of the additional rotations read just above.
            if(node.Cfg.GetFixedRotations(ref pr_x,ref pr_y,ref pr_z))
            {
                res.Rx+=pr_x;
                res.Ry+=pr_y;
                res.Rz+=pr_z;               
            }
            // Unlike tools and stocks, each PLC_R entry here also fills PositionRanges.
            if (node.Cfg.TryGetFirstValue("PLC_R",ref s))
            {
                do
                {
                    MemoryManager.DecodePlcRPositionCommand(s, ref res.RuntimePosition, ref res.PositionRanges);
                } while (node.Cfg.TryGetNextValue("PLC_R", ref s));
            }
            if (node.Cfg.TryGetValue("PLC_S_CENTER", ref s))
            {
                // PLC_S_CENTER lists the axes on which the object is centred. Example: "XZ"
                // centres on X and Z only.
                res.Cx = (s.IndexOf("X") >= 0);
                res.Cy = (s.IndexOf("Y") >= 0);
                res.Cz = (s.IndexOf("Z") >= 0);
            }
            res.UseParentCenter = node.Cfg.ContainsKey("OFS_PCENTER") || node.Cfg.ContainsKey("POFS");
            res.ParentDirAndPos = node.Cfg.ContainsKey("PARENT_DIR_AND_POS");
            if (node.Cfg.ContainsKey("NO_REPOS_ON_UPDATE") || node.Cfg.ContainsKey("NO_REPOSITION_ON_UPDATE") )
            {
                res.RepositionOnUpdate = false;
            }
            // CYL is checked before BOX, so a node with both becomes a cylinder. Both shapes set
            // Cx and Cy after PLC_S_CENTER was read, so X and Y are always centred for them, while
            // Cz keeps the PLC_S_CENTER choice.
            if (node.Cfg.TryGetValue("CYL",ref s))
            {
                res.IsCylinder = true;
                res.Cy = res.Cx = true;
                if (s != "")
                {
                    String[] strs = s.Split('/');
                    if (strs.Length == 2)
                    {
                        double x;
                        x = Math.Abs(Convert.ToDouble(strs[0], System.Globalization.NumberFormatInfo.InvariantInfo));
                        res.Dy = x;
                        res.Dx = x;
                        bool b2 = (strs[0].IndexOf("-") == 0);
                        res.RuntimeSizes.Y.NegPrefix = res.RuntimeSizes.X.NegPrefix = b2;
                        res.Dz = Math.Abs(Convert.ToDouble(strs[1], System.Globalization.NumberFormatInfo.InvariantInfo));
                        res.RuntimeSizes.Z.NegPrefix = (strs[1].IndexOf("-") == 0);
                    }
                }
            }
            else if (node.Cfg.TryGetValue("BOX",ref s))
            {
                res.IsCylinder = false;
                res.Cy = res.Cx = true;
                if (s != "")
                {
                    String[] strs = s.Split('/');
                    // BOX needs exactly three fields. Example: "100/-50/20" gives Dx 100, Dy 50
                    // with the Y NegPrefix set, and Dz 20.
                    if (strs.Length == 3)
                    {
                        res.Dx = Math.Abs(Convert.ToDouble(strs[0], System.Globalization.NumberFormatInfo.InvariantInfo));
                        res.RuntimeSizes.X.NegPrefix = (strs[0].IndexOf("-") == 0);
                        res.Dy = Math.Abs(Convert.ToDouble(strs[1], System.Globalization.NumberFormatInfo.InvariantInfo));
                        res.RuntimeSizes.Y.NegPrefix = (strs[1].IndexOf("-") == 0);
                        res.Dz = Math.Abs(Convert.ToDouble(strs[2], System.Globalization.NumberFormatInfo.InvariantInfo));
                        res.RuntimeSizes.Z.NegPrefix = (strs[2].IndexOf("-") == 0);
                    }
                }
            }
            // Model offsets and rotations apply only to CYL and BOX shapes.
            if (node.Cfg.ContainsKey("BOX") || node.Cfg.ContainsKey("CYL"))
            {
                res.MPosX = node.Cfg.TryGetDoubleValue("MODEL_OFSX");
                res.MPosY = node.Cfg.TryGetDoubleValue("MODEL_OFSY");
                res.MPosZ = node.Cfg.TryGetDoubleValue("MODEL_OFSZ");
                res.MRotX = node.Cfg.TryGetDoubleValue("MODEL_ROTX");
                res.MRotY = node.Cfg.TryGetDoubleValue("MODEL_ROTY");
                res.MRotZ = node.Cfg.TryGetDoubleValue("MODEL_ROTZ");
            }
            // SetAssembly comes before GetOrCreateDummyGeometry, which reads res.Assembly.
            res.SetAssembly(node.Assembly);
            res.DummySolid = GetOrCreateDummyGeometry(res.Assembly, res.Material, node.Cfg, true);
            // CreateCommands discards the result. The object stays reachable through
            // RuntimeObjects.
            return res;
        }



        /// <summary>
        /// A PLC_L entry is "address" followed by an options part naming the new parent node. The
        /// object is kept only when its assembly, its original parent and the new parent all exist;
        /// otherwise it is discarded.
        /// </summary>
        private unsafe void AddLinkedObjectFromNode(string line, MCHTreeNode node)
        {
            String s;
            LinkedObject res;
            MCHTreeNode cp;
            res = new LinkedObject();
            // The assembly and its original parent are captured now, before UpdateLinkedObjects
            // ever calls SetLink on this object.
            res.Assembly = node.Assembly;
            if (node.Assembly != null)
            {
                res.OriginalParentAssembly = Module1.LiViAssemblyGetParent(node.Assembly);
            }
            MemoryManager.SetAsReadAddress();
            // ExtractStringFromOptions returns the address part and leaves the remaining options
            // text in line, which is then used as the new parent's node name.
            s = CommonFunctions.ExtractStringFromOptions(ref line);
            MemoryManager.GetAddressAndType(s, ref res.memAddress);
            // ActVal starts at 0, so the first non-zero read is seen as a change.
            res.memAddress.ActVal = 0;
            cp =mchTree.FindNodeWithName(line);
            if (cp != null)
            {
                res.NewParentAssembly = cp.Assembly;
            }
            if (res.Assembly != null && res.OriginalParentAssembly != null && res.NewParentAssembly != null)
            {
                LinkedObjects.Add(res);
            }
            else
            {
                if (res is IDisposable)
                {
                    ((IDisposable)(res)).Dispose();
                }
            }
        }



        /// <summary>
        /// Creates an ID object for a PLC_ID or HOLDER_ID node. If the value is not a memory
        /// address, it is a fixed tool or holder number, and that object is built on the first
        /// update.
        /// </summary>
        private void AddIdObjectFromNode(string line, MCHTreeNode node)
        {
            IdObject obj;
            String s=null;
            MCHTreeNode cp;
            obj = new IdObject();
            // Every ID node is listed, whether its value decodes as an address or as a fixed
            // number.
            IdObjects.Add(obj);
            obj.Node = node;
            MemoryManager.SetAsReadAddress();
            // Only the leading option of the value is used as the address or as the fixed number.
            s = CommonFunctions.ExtractStringFromOptions(ref line);
            MemoryManager.GetAddressAndType(s, ref obj.memAddress);
            // A value that is not a memory address must parse as a 16-bit integer, or
            // Convert.ToInt16 throws.
            if (!obj.memAddress.Enabled)
            {
                // PLC_ID is checked first, so a node that has both keys gets a fixed tool number.
                if (node.Cfg.ContainsKey("PLC_ID"))
                {
                    obj.FixToolNr = Convert.ToInt16(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }
                else if (node.Cfg.ContainsKey("HOLDER_ID"))
                {
                    obj.FixHolderNr = Convert.ToInt16(s, System.Globalization.NumberFormatInfo.InvariantInfo);
                }

                // A fixed number of zero or less leaves nothing to build.
                if (obj.FixToolNr > 0 || obj.FixHolderNr > 0)
                {
                    obj.HasToCreateFix = true;
                }
                else
                {
                    obj.HasToCreateFix = false;
                }
            }
            // As for linked objects, ActVal starts at 0, so the first non-zero ID that is read
            // counts as a change and triggers CreateIdObject.
            obj.memAddress.ActVal = 0;
            obj.IsTool = (node.Cfg.ContainsKey("TOOL"));
            obj.IsStock = (node.Cfg.ContainsKey("STOCK"));
            obj.IsDevice = (node.Cfg.ContainsKey("DEVICE"));
            // A node marked as none of TOOL, STOCK or DEVICE is treated as a tool on the tool
            // changer.
            obj.IsToolOnToolChanger = !obj.IsTool && !obj.IsStock && !obj.IsDevice;
            if (obj.IsTool || obj.IsToolOnToolChanger)
            {
                // The node's parent is the holder. The first other child of the holder becomes the
                // no-cut node. All of them receive PARENT_DIR_AND_POS so they follow the parent's
                // direction and position.
                cp = node.Parent;
                // The holder node, the ID node and the no-cut node are the three nodes whose
                // solids ReleaseToolIdObject deletes.
                obj.HolderNode = cp;
                cp.Cfg.AddOrSetValue("PARENT_DIR_AND_POS","");
                MCHTreeNode sibling = null;
                // The holder's children are scanned in order. The search stops at the first child
                // that is not this node.
                List<MCHTreeNode>.Enumerator lst=obj.HolderNode.Nodes.GetEnumerator();
                while (lst.MoveNext())
                {
                    if (lst.Current != node)
                    {
                        sibling = lst.Current;
                        break;
                    }
                }
                if (sibling != null)
                {
                    obj.NoCutNode = sibling;
                    obj.NoCutNode.Cfg.AddOrSetValue("PARENT_DIR_AND_POS","");
                }
                // The holder's FIX_ROT values are copied onto the node so the tool built there
                // keeps them.
                if(obj.HolderNode.Cfg.TryGetValue("FIX_ROTX",ref s))
                {
                    obj.Node.Cfg.AddOrSetValue("FIX_ROTX", s);
                }
                if(obj.HolderNode.Cfg.TryGetValue("FIX_ROTY",ref s))
                {
                    obj.Node.Cfg.AddOrSetValue("FIX_ROTY", s);
                }
                if(obj.HolderNode.Cfg.TryGetValue("FIX_ROTZ",ref s))
                {
                    obj.Node.Cfg.AddOrSetValue("FIX_ROTZ", s);
                }
            }
            else if (obj.IsStock)
            {
                // STOCK_AREA selects which workpiece operations CreateIdObject replays. It is
                // parsed with the current culture.
                if (node.Cfg.TryGetValue("STOCK_AREA", ref s))
                {
                    obj.StockArea = Convert.ToInt16(s);
                }
            }
            // Whatever its kind, the ID node itself also follows its parent's direction and
            // position.
            obj.Node.Cfg.AddOrSetValue("PARENT_DIR_AND_POS", "");
        }



        /// <summary>
        /// Duplicate holder IDs are ignored, so the first node with a given ID wins.
        /// </summary>
        private void AddStockHolderFromNode(string line, MCHTreeNode node)
        {
            int holder_id;
            // The STOCK_HOLDER value must be an integer. Anything else makes Convert.ToInt32
            // throw.
            holder_id = Convert.ToInt32(line);
            if (!StocksHolders.ContainsKey(holder_id))
            {
                StocksHolders.Add(holder_id, node);
            }
        }



        /// <summary>
        /// The line is "holderID[/baseAddress[/addressOffset[/baseCollision]]]". Without a base
        /// address the holder gets BASE_ADDRESS 0.
        /// </summary>
        private void AddDeviceHolderFromNode(string line, MCHTreeNode node)
        {
            String[] strs;
            int holder_id;
            XSimMem.MemoryAddress addr;
            strs = line.Split('/');
            // The first field is the holder ID and must be an integer.
            holder_id = Convert.ToInt32(strs[0]);
            if (strs.Length >= 2)
            {
                addr = new XSimMem.MemoryAddress();
                MemoryManager.SetAsReadAddress();
                // Only the decoded numeric Address is kept in BASE_ADDRESS. TransmitLibraryFlags
                // later copies it to every descendant of the holder.
                MemoryManager.GetAddressAndType(strs[1], ref addr);
                node.Cfg.AddOrSetValue("BASE_ADDRESS", Convert.ToString(addr.Address));
                // BASE_COLLISION starts as "0" and is replaced only by a fourth field.
                node.Cfg.AddOrSetValue("BASE_COLLISION", "0");
                if (strs.Length >= 3)
                {
                    // The offset is added to the base address before it is registered as used. The
                    // stored BASE_ADDRESS keeps the value without the offset.
                    addr.Address = Convert.ToInt32(strs[2]) + addr.Address;
                    // Example: a base that decodes to 200 with offset 16 passes address 216 to
                    // UsingAddress, while BASE_ADDRESS stays 200. Without an offset field,
                    // UsingAddress is not called.
                    MemoryManager.UsingAddress(addr);
                    if (strs.Length >= 4)
                    {
                        node.Cfg.AddOrSetValue("BASE_COLLISION", strs[3]);
                    }
                }
            }
            else
            {
                node.Cfg.AddOrSetValue("BASE_ADDRESS", "0");
            }
            // The holder's configuration is written above even when its ID is a duplicate and the
            // node is not registered.
            if (!DevicesHolders.ContainsKey(holder_id))
                DevicesHolders.Add(holder_id, node);
        }



        /// <summary>
        /// A PLC_F line is "type/Raddr/Waddr/\"file\"" with the fields after the type in any order.
        /// R marks a read address, W a write address, and a leading quote a file name.
        /// </summary>
        private unsafe void AddSpecialFunctionObjectFromNode(string line, MCHTreeNode node)
        {
            String[] strs;
            SpecialFunctionObject res;
            int cntr;
            res = new SpecialFunctionObject();
            SpecialFunctionObjects.Add(res);
            strs = line.Split('/');
            // The first field selects the type that UpdateSpecialFunctionObjects switches on.
            res.SetType(strs[0]);
            cntr = 1;
            if (1 < strs.Length)
            {
                do
                {
                    // Empty fields, and fields with any other leading character, are skipped.
                    if (strs[cntr] != "")
                    {
                        if (strs[cntr].IndexOf("R") == 0)
                        {
                            MemoryManager.SetAsReadAddress();
                            MemoryManager.GetAddressAndType(strs[cntr].Remove(0, 1), ref res.rAddress);
                        }
                        else if (strs[cntr].IndexOf("W") == 0)
                        {
                            // The W field switches to write mode. A later R field switches back
                            // itself, so the order of the fields does not matter.
                            MemoryManager.SetAsWriteAddress();
                            MemoryManager.GetAddressAndType(strs[cntr].Remove(0, 1), ref res.wAddress);
                        }
                        else if (strs[cntr].IndexOf("\"") == 0)
                        {
                            res.FileName = strs[cntr].Replace("\"", "");
                        }
                    }
                    cntr++;
                } while (cntr < strs.Length);
            }
            res.Assembly = node.Assembly;
            // HIDDEN hides the assembly once, at build time.
            if (node.Cfg.ContainsKey("HIDDEN"))
                SetAssemblyVisible(node.Assembly, false);
       }



        /// <summary>
        /// Cursor step used by GetFirstCommandButton and GetNextCommandButton. It fills the outputs
        /// from the button at CommandButtonsIndex and advances the cursor. Example: the first call
        /// returns tag 1 and leaves the index at 1, and the next call returns tag 2. Past the end
        /// it returns false and leaves the outputs unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool GetActualCommandButton(ref string text, ref int tag, ref int panel, ref CommandButtonType type)
        {
            if (CommandButtonsIndex >= 0)
            {
                int n;
                n = CommandButtonsIndex;
                if (n < CommandButtons.Count)
                {
                    text = CommandButtons[n].Function;
                    panel = CommandButtons[CommandButtonsIndex].Panel;
                    type = CommandButtons[CommandButtonsIndex].Type;
                    // The tag is the 1-based position in CommandButtons. Incrementing the index
                    // also moves the iteration to the next button.
                    tag = ++CommandButtonsIndex;
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Fills the outputs from the light button at LightButtonsIndex without moving the cursor.
        /// It returns false once the cursor is past the end.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool GetActualLightButton(ref string text, ref int tag, ref int panel, ref CommandButtonType type, ref bool status)
        {
            if (LightButtonsIndex >= 0)
            {
                int n;
                n = LightButtonsIndex;
                if (n < LightButtons.Count)
                {
                    text = LightButtons[n].Function;
                    panel = LightButtons[LightButtonsIndex].Panel;
                    type = LightButtons[LightButtonsIndex].Type;
                    // Status is on only when the read value is exactly 1.
                    status = (LightButtons[LightButtonsIndex].rAddress.ActVal == 1);
                    // Light buttons are also stored in CommandButtons, so the tag is the button's
                    // 1-based position there. That way the same Execute methods work for light
                    // buttons. This method does not advance the index; GetNextLightButton does
                    // that before calling it.
                    tag = CommandButtons.IndexOf(LightButtons[LightButtonsIndex]) + 1;
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Creates the show/hide button for a MENU node. The MENU value is the button name, or the
        /// node name when the value is empty, and HIDE makes the button start hidden. The initial
        /// state is only recorded here; the assembly's visibility changes when
        /// ExecuteShowHideButton runs. PLC_W is decoded as a write address only outside machine
        /// mode, so in machine mode a toggle writes nothing to memory.
        /// </summary>
        private unsafe void AddShowHideButtonFromNode(string line, MCHTreeNode node)
        {
            ShowHideButton res;
            String s;
            String s2=null;
            res = new ShowHideButton();
            if (line == "")
            {
                s = node.Name;
            }
            else
            {
                s = line;
            }
            res.Name = s;
            res.Visible = (!node.Cfg.ContainsKey("HIDE"));
            if (!MachineMode && node.Cfg.TryGetValue("PLC_W", ref s2))
            {
                MemoryManager.SetAsWriteAddress();
                MemoryManager.GetAddressAndType(s2, ref res.memAddress);
            }
            res.Assembly = node.Assembly;
            // Appended only after it is filled. Its list position gives its 1-based tag.
            ShowHideButtons.Add(res);
        }



        /// <summary>
        /// Cursor step for GetFirstShowHideButton and GetNextShowHideButton. Past the end it
        /// returns false without touching the outputs.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool GetActualShowHideButton(ref string name, ref int tag, ref bool visible)
        {
            if (ShowHideButtonsIndex >= 0)
            {
                int n;
                n = ShowHideButtonsIndex;
                if (n < ShowHideButtons.Count)
                {
                    name = ShowHideButtons[n].Name;
                    visible = ShowHideButtons[ShowHideButtonsIndex].Visible;
                    // Same 1-based tag scheme as command buttons: the tag is the list position
                    // plus one.
                    tag = ++ShowHideButtonsIndex;
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Rendering is done under ViewLock so it never overlaps with changes to the scene.
        /// </summary>
        private unsafe void Display()
        {
            Monitor.Enter(ViewLock);
            try
            {
                // RenderMode is the code most recently chosen by SetRenderMode.
                Module1.LiDrawableRender(Drawable, Viewport, RenderMode);
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
        }



        /// <summary>
        /// Picks the clash material in this order: a material named Clash, then Red, then a Red
        /// material created here when neither exists.
        /// </summary>
        private unsafe void SetClashMaterial()
        {
            _LtMaterial* mat;
            mat = mchTree.GetMaterial("Clash");
            if (mat == null)
            {
                mat = mchTree.GetMaterial("Red");
                if (mat == null)
                {
                    AddMaterialFromString("Red=FF0000");
                    mat = mchTree.GetMaterial("Red");
                }
            }
            // The chosen material is stored in the machine tree's ClashMaterial slot.
            mchTree.ClashMaterial.Material = mat;
        }



        /// <summary>
        /// Same teardown as Dispose; both end in DestroyEngine.
        /// </summary>
        private void ReleaseEngine()
        {
            DestroyEngine();
        }



        /// <summary>
        /// Teardown order: objects that refer to assemblies go first, then the assemblies, then the
        /// trees and buffers, and the native viewport, session, view and drawable last.
        /// </summary>
        private unsafe void DestroyEngine()
        {
            IDisposable res;
            DestroyCommandButtons();
            DestroySpecialFunctionObjects();
            DestroyIdObjects();
            DestroyClickObjects();
            DestroyShowHideButtons();
            DestroyLinkedObjects();
            // DestroyRuntimeObjects and DestroyTools take a list, and the engine's own lists are
            // passed to them here.
            DestroyRuntimeObjects(RuntimeObjects);
            DestroyVisibleObjects();
            DestroyTools(Tools);
            DestroyStocks();
            // Only the machine tree's assemblies are destroyed here. Each node's solids are
            // deleted first.
            DestroyGraphicAssemblies(mchTree.Root);
            res = mchTree;
            if (res != null)
            {
                res.Dispose();
            }
            res = libTree;
            if (res != null)
            {
                res.Dispose();
            }
            // Axes are disposed after the trees, which hold MchAxis references to them.
            DestroyAxes();
            res = stlLibBuffer;
            if (res != null)
            {
                res.Dispose();
            }
            res = stlBuffer;
            if (res != null)
            {
                res.Dispose();
            }
            res = xilogManager;
            if (res != null)
            {
                res.Dispose();
            }
            DestroyXYZAxes();
            SelectedPoints = null;
            // MemoryManager is disposed after every object that read or wrote memory through it.
            res = MemoryManager;
            if (res != null)
            {
                res.Dispose();
            }
            Module1.LiMWViewportDestroy(Viewport);
            Module1.LiSessionDestroy(Session);
            Module1.MwViewDestroy(View);
            Module1.LiDrawableDestroy(Drawable);
            // The kernel is terminated only after the viewport, session, view and drawable have
            // been destroyed.
            Module1.TerminateKernel();
            // ViewLock is disposed only when its object implements IDisposable.
            res = ViewLock as IDisposable;
            if (res != null)
            {
                res.Dispose();
            }
        }



        /// <summary>
        /// Forwards the memory model and the hex flag to MemoryManager, which decodes every address
        /// text in this class.
        /// </summary>
        public void SetMemoryModel(int model, [MarshalAs(UnmanagedType.U1)] bool use_hex)
        {
            MemoryManager.SetMemoryModel(model, use_hex);
        }



        /// <summary>
        /// Returns MemoryManager's current memory model.
        /// </summary>
        public int GetMemoryModel()
        {
            return MemoryManager.GetMemoryModel();
        }



        /// <summary>
        /// Reports MemoryManager's hex-address setting.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsHexAddresses()
        {
            return MemoryManager.IsHexAddresses();
        }



        /// <summary>
        /// Forwards to the native thread registration. ThreadUnregister forwards the matching
        /// unregistration.
        /// </summary>
        public void ThreadRegister()
        {
            Module1.MwThreadRegister();
        }



        public void ThreadUnregister()
        {
            Module1.MwThreadUnregister();
        }



        /// <summary>
        /// Panning and rotating exclude each other: each setter clears the other flag, and
        /// ClearMouseEvent clears both.
        /// </summary>
        public void SetPanning()
        {
            ViewPanning = true;
            ViewRotating = false;
        }



        public void SetRotating()
        {
            ViewPanning = false;
            ViewRotating = true;
        }



        public void ClearMouseEvent()
        {
            ViewPanning = false;
            ViewRotating = false;
        }



        /// <summary>
        /// During simulation the view is drawn by DoSimulation.
        /// </summary>
        public void Refresh()
        {
            if (!Simulating)
            {
                Display();
            }
        }



        /// <summary>
        /// During simulation the view reset is deferred to DoSimulation.
        /// </summary>
        public void SetOrthographic([MarshalAs(UnmanagedType.U1)] bool mode)
        {
            // The flag is stored at once, so the view reset uses the new mode whether it runs now
            // or at the next simulation cycle.
            OrthographicView = mode;
            if (!Simulating)
            {
                ResetToDefaultView();
                ViewFit();
            }
            else
            {
                OrthographicViewChangeRequest = true;
            }
        }



        /// <summary>
        /// CreateCommands and AddShowHideButtonFromNode read this flag, so it affects only trees
        /// loaded after it is set.
        /// </summary>
        public void SetMachineMode([MarshalAs(UnmanagedType.U1)] bool mode)
        {
            MachineMode = mode;
        }



        /// <summary>
        /// Example: a delta of 240 in orthographic mode zooms by 1.1 to the power -2, about 0.83.
        /// In perspective it moves the camera by 1.1 squared, which is 1.21. A delta of -120 gives
        /// 1.1 and about 0.91 respectively.
        /// </summary>
        public unsafe void ViewZoom(int delta)
        {
            double d;
            Monitor.Enter(ViewLock);
            try
            {
                if (OrthographicView)
                {
                    // In orthographic mode the wheel zooms the view. In perspective it moves the
                    // camera instead. delta / 120 is integer division, so wheel steps smaller than
                    // 120 give an exponent of 0.
                    Module1.MwViewZoom(View, Module1.Pow(1.1, delta / -120));
                }
                else
                {
                    d = Module1.Pow(1.1, delta / 120);
                    Module1.MwViewMove(View, d);
                }
            }
            finally
            {
                Monitor.Exit(ViewLock);
            }
        }



        /// <summary>
        /// Example: mode 1 stores 4 and mode 7 stores 5. Display uses the stored code on its next
        /// call.
        /// </summary>
        public void SetRenderMode(int mode)
        {
            // Maps the mode index from the interface to the renderer's code. Unknown indexes fall
            // back to the same code as 0.
            switch (mode)
            {
                case 0:
                    RenderMode = 5;
                    break;
                case 1:
                    RenderMode = 4;
                    break;
                case 2:
                    RenderMode = 2;
                    break;
                case 3:
                    RenderMode = 3;
                    break;
                default:
                    RenderMode = 5;
                    break;
            }
        }



        /// <summary>
        /// FinishLibraryModel reads this flag as each library model is finished, so it only affects
        /// models finished after it is set.
        /// </summary>
        public void SetSolidCleaningWhileLoadingModel([MarshalAs(UnmanagedType.U1)] bool mode)
        {
            CleanSolidsWhileLoadingModel = mode;
        }



        /// <summary>
        /// The order matters. Copy-from commands are replaced first. Assemblies must exist before
        /// materials are assigned. Commands are created last because they read the materials and
        /// assemblies.
        /// </summary>
        public void LoadMachineTreeFromCfg(string filename)
        {
            mchTree.LoadFromCfg(filename);
            mchTree.ReplaceCopyFromCommand();
            CreateGraphicAssemblies(mchTree.Root);
            CreateAndAssingMaterials(mchTree.Root);
            CreateCommands(mchTree.Root);
        }



        /// <summary>
        /// Loads the library tree with its materials and library flags only. No assemblies or
        /// command objects are made here; CreateDevices builds them later on the copied nodes.
        /// Material names resolve against mchTree.Materials, so colours loaded into the machine
        /// tree are the ones available.
        /// </summary>
        public void LoadLibraryTreeFromCfg(string filename)
        {
            libTree.LoadFromCfg(filename);
            CreateAndAssingMaterials(libTree.Root);
            AddLibrarySpecialCommands(libTree.Root);
        }

        /// <summary>
        /// Marks every library node as a library object, so axis addresses become relative to
        /// BASE_ADDRESS. Only the root is made relative to its parent.
        /// </summary>
        public void AddLibrarySpecialCommands(MCHTreeNode node)
        {
            if (node.Level == 0)
            {
                node.Cfg.AddOrSetValue("RELATIVE_TO_PARENT", "");
            }
            if (node.Level >= 0)
            {
                node.Cfg.AddOrSetValue("LIBRARY_OBJECT", "");
            }
     
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    AddLibrarySpecialCommands(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Each entry is a name and a hex RGB colour. Default is the fallback
        /// CreateAndAssingMaterials uses for nodes without a colour, and Red is the clash fallback.
        /// </summary>
        public void DefineDefaultColours()
        {
            AddMaterialFromString("Default=C0A0A0");
            AddMaterialFromString("Black=000000");
            AddMaterialFromString("White=FFFFFF");
            AddMaterialFromString("Red=FF0000");
            AddMaterialFromString("Green=00FF00");
            AddMaterialFromString("Blue=0000FF");
            AddMaterialFromString("Yellow=FFFF00");
        }



        /// <summary>
        /// Each line is handed to AddMaterialFromString as written. An empty array only resolves
        /// the clash material.
        /// </summary>
        public void LoadColorsFromCfg(string[] lines)
        {
            int cnt = 0;
            if (0 < lines.Length)
            {
                do
                {
                    AddMaterialFromString(lines[cnt]);
                    cnt++;
                } while (cnt < lines.Length);
            }
            // The clash material is resolved after the colours are loaded, so a "Clash" colour
            // defined in the file takes precedence over Red.
            SetClashMaterial();
        }



        /// <summary>
        /// Assemblies are created top-down, so the parent assembly always exists when a child is
        /// attached to it. Existing assemblies are kept.
        /// </summary>
        public unsafe void CreateGraphicAssemblies(MCHTreeNode node)
        {
            MCHTreeNode parent;
            if (node.Assembly == null)
            {
                // A new assembly is created in the session and parented to the parent node's
                // assembly. The root has no parent.
                node.Assembly = Module1.LiViAssemblyCreate(Session);
                parent = node.Parent;
                if (parent != null)
                {
                    Module1.LiViAssemblySetParent(node.Assembly, parent.Assembly);
                }
            }
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = (n.Current);
                    CreateGraphicAssemblies(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Each node's solids are deleted before its assembly is destroyed.
        /// </summary>
        public unsafe void DestroyGraphicAssemblies(MCHTreeNode node)
        {
            void* assembly;
            assembly = (node.Assembly);
            if (assembly != null)
            {
                node.DeleteAssemblySolids(assembly);
                Module1.LiViAssemblyDestroy((node.Assembly));
                // Clearing the pointer lets CreateGraphicAssemblies create a fresh assembly for
                // the node later.
                node.Assembly = null;
            }
            List<MCHTreeNode>.Enumerator n = (node.Nodes.GetEnumerator());
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = (n.Current);
                    DestroyGraphicAssemblies(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Chooses each node's material in this order of priority: COL, PCOL, TCOL, the node's
        /// first parameter, then Default. The recursion handles a parent before its children, so
        /// PCOL always copies a parent material that was already chosen.
        /// </summary>
        public void CreateAndAssingMaterials(MCHTreeNode node)
        {
            String s = null;
            MCHTreeNode parent;
            if (node.Cfg.TryGetValue("COL", ref s))
            {
                // A COL value not yet in Materials is passed to AddMaterialFromString and then
                // looked up again by the same text.
                if (!mchTree.Materials.ContainsKey(s))
                {
                    AddMaterialFromString(s);
                }
                mchTree.Materials.TryGetValue(s, out node.Material);
            } else
            {
                // PCOL on the root, which has no parent, leaves the material to the Default
                // fallback below.
                if (node.Cfg.TryGetValue("PCOL", ref s))
                {
                    parent = node.Parent;
                    if (parent != null)
                    {
                        node.Material = parent.Material;
                    }
                }
                else if (node.Cfg.TryGetValue("TCOL", ref s))
                {
                    // TCOL without "/alpha" defaults to 0.5. Example: "Blue" becomes "Blue/0.5".
                    if (s.IndexOf("/") < 0)
                    {
                        s = s + "/0.5";
                    }
                    if (!mchTree.Materials.ContainsKey(s))
                    {
                        AddMaterialFromString(s);
                    }
                    mchTree.Materials.TryGetValue(s, out node.Material);
                }
                else
                {
                    // With no colour option, the node's first parameter is tried as a material
                    // name.
                    mchTree.Materials.TryGetValue(node.Cfg.FirstParameter, out node.Material);
                }
            }
            // CUT_COL materials are only created here. AddToolFromNode assigns them to tools.
            if (node.Cfg.TryGetValue("CUT_COL", ref s) && !mchTree.Materials.ContainsKey(s))
            {
                AddMaterialFromString(s);
            }
            // Any node still without a material falls back to "Default".
            if (node.Material == null)
            {
                mchTree.Materials.TryGetValue("Default", out node.Material);
            }
            // EDGES_COL changes the node's material object, which is shared with every node that
            // uses the same material.
            if (node.Cfg.TryGetValue("EDGES_COL", ref s))
            {
                node.Material.SetEdgeColorFromString(s);
            }
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    CreateAndAssingMaterials(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// ID nodes (PLC_ID or HOLDER_ID) suppress tool, stock, runtime and axis creation; those
        /// are built later from the database. An axis is created only on nodes that are not tools,
        /// stocks, runtime objects or ID nodes.
        /// </summary>
        public void CreateCommands(MCHTreeNode node)
        {
            String s = null;
            bool isIdObject, isTool, isStock, isRuntimeObject;
            // After this line, s holds the PLC_ID or HOLDER_ID value that AddIdObjectFromNode
            // parses.
            isIdObject = node.Cfg.TryGetValue("PLC_ID", ref s) || node.Cfg.TryGetValue("HOLDER_ID", ref s);
            if (isIdObject)
            {
                AddIdObjectFromNode(s, node);
            }
            // The assignments inside the conditions record isTool and isStock even on ID nodes, so
            // the axis test below can use them.
            if ((isTool = node.Cfg.TryGetValue("TOOL", ref s)) && !isIdObject)
            {
                AddToolFromNode(s, node);
            }
            if ((isStock = node.Cfg.TryGetValue("STOCK", ref s)) && !isIdObject)
            {
                AddStockFromNode(s, node);
            }
            if ((isRuntimeObject = node.IsRuntimeObject) && !isIdObject)
            {
                AddRuntimeObjectFromNode(node);
            }
            // PLC_R takes precedence over VAR_R when a node has both keys.
            if (node.Cfg.TryGetValue("PLC_R", ref s) && !isStock && !isRuntimeObject && !isIdObject && !isTool)
            {
                MemoryManager.SetAsReadAddress();
                node.MchAxis = AddAxisFromString(s, node.Cfg, false);
            }
            else if (node.Cfg.TryGetValue("VAR_R", ref s) && !isStock && !isRuntimeObject && !isIdObject && !isTool)
            {
                node.MchAxis = AddAxisFromString(s, node.Cfg, true);
            }
            // PLC_V is handled for every kind of node, including tools, stocks and ID nodes.
            if (node.Cfg.TryGetValue("PLC_V", ref s))
            {
                AddVisibleObjectFromNode(s, node);
            }
            // Each PLC_L entry adds its own linked object.
            if (node.Cfg.TryGetFirstValue("PLC_L",ref s))
            {
                do
                {
                    AddLinkedObjectFromNode(s, node);
                } while (node.Cfg.TryGetNextValue("PLC_L", ref s));
            }
            // A MENU node becomes a show or hide button. Only nodes without MENU, and only outside
            // machine mode, become click objects.
            if (node.Cfg.TryGetValue("MENU", ref s))
            {
                AddShowHideButtonFromNode(s, node);
            }
            else if (node.Cfg.TryGetValue("PLC_W", ref s) && !MachineMode)
            {
                AddClickObjectFromNode(s, node);
            }
            if (node.Cfg.TryGetValue("STOCK_HOLDER", ref s))
            {
                AddStockHolderFromNode(s, node);
            }
            if (node.Cfg.TryGetValue("DEVICE_HOLDER", ref s))
            {
                AddDeviceHolderFromNode(s, node);
            }
            if (node.Cfg.TryGetFirstValue("PLC_F", ref s))
            {
                do
                {
                    AddSpecialFunctionObjectFromNode(s, node);
                } while (node.Cfg.TryGetNextValue("PLC_F", ref s));
            }
            // The recursion is depth-first, handling each parent before its children.
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    CreateCommands(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Device holder nodes never get an axis themselves. Only their descendants are scanned.
        /// </summary>
        public void CreateLibraryCommands(MCHTreeNode node)
        {
            String s = null;
            if (!node.Cfg.ContainsKey("DEVICE_HOLDER"))
            {
                // As in CreateCommands, PLC_R wins over VAR_R. AddAxisFromString makes the
                // addresses relative through the LIBRARY_OBJECT and BASE_ADDRESS keys.
                if (node.Cfg.TryGetValue("PLC_R", ref s))
                {
                    MemoryManager.SetAsReadAddress();
                    node.MchAxis = AddAxisFromString(s, node.Cfg, false);
                }
                else if (node.Cfg.TryGetValue("VAR_R", ref s))
                {
                    node.MchAxis = AddAxisFromString(s, node.Cfg, true);
                }
            }
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    CreateLibraryCommands(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Undoes CreateLibraryCommands on a subtree before its nodes are replaced.
        /// </summary>
        public void RemoveLibraryCommands(MCHTreeNode node)
        {
            IDisposable res;
            if (!node.Cfg.ContainsKey("DEVICE_HOLDER"))
            {
                MCHAxis mchAxis = node.MchAxis;
                if (mchAxis != null)
                {
                    // The axis leaves mchAxes before it is disposed, so UpdateAxes no longer
                    // visits it.
                    mchAxes.Remove(mchAxis);
                    res = (node.MchAxis);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                    node.MchAxis = null;
                }
            }
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    RemoveLibraryCommands(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Each node's offsets and rotations are applied to that node and its whole subtree, and
        /// the keys are then removed unless they are variables. A child therefore ends up with its
        /// parent's offset plus its own.
        /// </summary>
        public void DoAfterLibraryLoadCommands(MCHTreeNode node)
        {
            double ofsx, ofsy, ofsz, rotx, roty, rotz;
            // Example: a parent with OFSX 10 moves its own solid and its child's solid by 10. A
            // child with OFSX 5 then moves its subtree by 5 more, 15 in total.
            ofsx = node.Cfg.TryGetDoubleValue("OFSX");
            ofsy = node.Cfg.TryGetDoubleValue("OFSY");
            ofsz = node.Cfg.TryGetDoubleValue("OFSZ");
            rotx = node.Cfg.TryGetDoubleValue("ROTX");
            roty = node.Cfg.TryGetDoubleValue("ROTY");
            rotz = node.Cfg.TryGetDoubleValue("ROTZ");

            // The move comes before the rotation, so rotations act on the already moved solids.
            MoveLibrarySolids(node, ofsx, ofsy, ofsz);
            RotateLibrarySolids(node, rotx, roty, rotz);
            // Offsets and rotations given as variables stay in the configuration. Constant ones
            // are removed once applied.
            node.Cfg.RemoveOffsetsAndRotationsIfNotVariable();
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    DoAfterLibraryLoadCommands(n2);
                }
                while (n.MoveNext());
            }
        }



        public unsafe void MoveLibrarySolids(MCHTreeNode node, double px, double py, double pz)
        {
            _prim* sl;
            // Zero offsets skip the whole subtree, because the recursion is inside this check.
            if (px != 0 || py != 0 || pz != 0)
            {
                // Solids are found by CompleteName. A node's solid therefore moves only if the
                // name given to FinishLibraryModel is the node's complete name.
                sl = stlLibBuffer.Get(node.CompleteName);
                if (sl != null)
                {
                    CommonFunctions.MoveSolid(sl, px, py, pz);
                }
                List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
                if (n.MoveNext())
                {
                    MCHTreeNode n2;
                    do
                    {
                        n2 = n.Current;
                        MoveLibrarySolids(n2, px, py, pz);
                    }
                    while (n.MoveNext());
                }
            }
        }



        public unsafe void RotateLibrarySolids(MCHTreeNode node, double rx, double ry, double rz)
        {
            _prim* sl;
            // As for moves, zero rotation on all three axes skips the node and its whole subtree.
            if (rx != 0 || ry != 0 || rz != 0)
            {
                sl = stlLibBuffer.Get(node.CompleteName);
                if (sl != null)
                {
                    CommonFunctions.RotateSolid(sl, rx, ry, rz);
                }
                List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
                if (n.MoveNext())
                {
                    MCHTreeNode n2;
                    do
                    {
                        n2 = n.Current;
                        RotateLibrarySolids(n2, rx, ry, rz);
                    }
                    while (n.MoveNext());
                }
            }
        }



        /// <summary>
        /// Only solids already present in a source assembly at this call are copied, so the source
        /// models must be loaded first.
        /// </summary>
        public void CreateCopyFromObjects()
        {
            CreateCopyFromObjects(mchTree.Root);
        }



        public unsafe void CreateCopyFromObjects(MCHTreeNode node)
        {
            _LtSessionPrim* p;
            void* mach_ass;
            MCHTreeNode source;
            String name=null;
            if (node.Cfg.TryGetValue("COPY_FROM",ref name))
            {
                // An unknown source name, or a source without an assembly, copies nothing.
                source = mchTree.FindNodeWithName(name);
                if (source != null)
                {
                    mach_ass = source.Assembly;
                    if (mach_ass != null)
                    {
                        p = Module1.LiViAssemblyGetFirstSolid(mach_ass);
                        if (p != null)
                        {
                            do
                            {
                                // Each solid of the source assembly is copied separately and
                                // finished on the target node.
                                CreateModel = Module1.MwPrimitiveCopy(CommonFunctions.GetPrimFromSessionSolid(p), null);
                                FinishMachineModel(node);
                                p = Module1.LiViSolidGetNextInAssembly((p));
                            } while (p != null);
                        }
                    }
                }
            }
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    CreateCopyFromObjects(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Gives dummy geometry to nodes that would otherwise show nothing. It needs assemblies and
        /// loaded models.
        /// </summary>
        public void CheckUnassignedAxes()
        {
            CheckUnassignedAxes(mchTree.Root);
        }



        public unsafe void CheckUnassignedAxes(MCHTreeNode node)
        {
            bool create_dummy;
            MCHAxis ax;
            void* mach_ass;
            create_dummy = (node.Cfg.ContainsKey("CREATE_DUMMY"));
            ax =(node.MchAxis);
            // For an axis node the check runs only while its native axis has not yet been created.
            if (ax != null)
            {
                if (ax.Axis == null)
                {
                    mach_ass = node.Assembly;
                    // A dummy is created only for nodes with an assembly that either has no solid
                    // or asks for CREATE_DUMMY.
                    if (mach_ass != null && (Module1.LiViAssemblyGetFirstSolid(mach_ass) == null || create_dummy))
                    {
                        GetOrCreateDummyGeometry(node.Assembly, node.Material, node.Cfg, create_dummy);
                    }
                }
            }
            else if (!node.Cfg.IsEmpty)
            {
                // Stocks and tools are excluded because they build their own geometry at run time.
                if (node.Assembly != null && !node.Cfg.ContainsKey("STOCK") && !node.IsTool)
                {
                    // A node without an axis needs a non-empty configuration, an assembly and
                    // neither STOCK nor tool status. A missing solid or CREATE_DUMMY then creates
                    // the dummy.
                    if (Module1.LiViAssemblyGetFirstSolid((node.Assembly)) == null || create_dummy)
                    {
                        GetOrCreateDummyGeometry(node.Assembly, node.Material, node.Cfg, create_dummy);
                    }
                }
            }
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    CheckUnassignedAxes(n2);
                }
                while (n.MoveNext());
            }
        }

        /// <summary>
        /// Creates the native axis for each node whose MchAxis has none, using the first solid of
        /// its assembly. Nodes with no assembly or no solid keep Axis null, and UpdateAxes skips
        /// them.
        /// </summary>
        public unsafe void CreateNodeAxes(MCHTreeNode node)
        {
            MCHAxis axis;
            _LtSessionPrim* b;
            void* mach_ass;
            axis = (node.MchAxis);

            if (axis!=null && axis.Axis == null)
            {
                mach_ass = node.Assembly;
                if (mach_ass != null)
                {
                    b = Module1.LiViAssemblyGetFirstSolid(mach_ass);
                    if (b != null)
                    {
                        // Rotary axes are moved to the centre of the node's bounding box so they
                        // turn around their own geometry.
                        if (!(axis.Linear))
                        {
                            axis.MoveOrigin(node.BoundingBox.Xc, node.BoundingBox.Yc, node.BoundingBox.Zc);
                        }
                        axis = (node.MchAxis);
                        // The initial value is read before the axis is created.
                        MemoryManager.GetValue(ref axis.memAddress, (int)axis.memAddress.Kdiv);
                        Monitor.Enter(ViewLock);
                        try
                        {
                            // Axis creation changes the session, so it runs under ViewLock.
                            node.CreateAxis(Session, b);
                        }
                        finally
                        {
                            Monitor.Exit(ViewLock);
                        }
                    }
                }
            }
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    CreateNodeAxes(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Restores a solid from a file into CreateModel, or sets CreateModel to null when the file
        /// cannot be opened. FinishMachineModel then attaches or destroys it.
        /// </summary>
        public unsafe void CreateMachineModel(string filename)
        {
            _iobuf* iob;
            sbyte* fn;
            // MwFileOpen takes a char pointer, so the name is copied into unmanaged ANSI memory.
            fn = ((sbyte*)(System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi((filename)).ToPointer()));
            iob = Module1.MwFileOpen(fn, 1);
            if (iob != null)
            {
                CreateModel = Module1.LiPrimitiveSolidRestore(iob);
                Module1.MwFileClose(iob);
            }
            else
            {
                CreateModel = null;
            }
            // The ANSI copy of the file name is freed whether or not the file opened.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(((System.IntPtr)(fn)));
        }



        /// <summary>
        /// Starts an empty triangle solid in CreateModel. FinishMachineModel with stl true ends it.
        /// </summary>
        public unsafe void CreateMachineModel()
        {
            CreateModel = Module1.LiPrimitiveCreateTriangleSolid(2);
        }



        public unsafe void FinishMachineModel([MarshalAs(UnmanagedType.U1)] bool stl, string name)
        {
            if (stl)
            {
                // Only triangle solids are ended here. A restored solid skips this step.
                Module1.LiTriangleSolidEnd(CreateModel, 0.5, 0);
            }
            // The model is destroyed when the node is not found or has no usable model, so the
            // prim is not left unowned.
            if (!FinishMachineModel(mchTree.GetNodeWithName(name)))
            {
                Module1.MwPrimitiveDestroy((CreateModel));
            }
        }



        /// <summary>
        /// Library counterpart of CreateMachineModel. It fills LibraryCreateModel instead.
        /// </summary>
        public unsafe void CreateLibraryModel(string filename)
        {
            _iobuf* iob;
            sbyte* fn;
            fn = ((sbyte*)(System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi((filename)).ToPointer()));
            iob = (Module1.MwFileOpen(fn, 1));
            if (iob != null)
            {
                LibraryCreateModel = (Module1.LiPrimitiveSolidRestore(iob));
                Module1.MwFileClose(iob);
            }
            else
            {
                LibraryCreateModel = null;
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(((System.IntPtr)(fn)));
        }



        /// <summary>
        /// Starts an empty triangle solid in LibraryCreateModel. FinishLibraryModel with stl true
        /// ends it.
        /// </summary>
        public unsafe void CreateLibraryModel()
        {
            LibraryCreateModel = Module1.LiPrimitiveCreateTriangleSolid(2);
        }



        /// <summary>
        /// Applies the node's material and optional cleaning to LibraryCreateModel. It returns
        /// false when the node or the model is missing, which tells the caller to destroy the
        /// model.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool FinishLibraryModel(MCHTreeNode node)
        {
            _prim* model;
            NodeMaterial nm;
            if (node != null)
            {
                model = LibraryCreateModel;
                if (model != null)
                {
                    nm = (node.Material);
                    if (nm != null)
                    {
                        nm.SetSolidMaterial(model);
                    }
                    if (CleanSolidsWhileLoadingModel || node.Cfg.ContainsKey("CLEAN"))
                    {
                        // The result of CheckAndCleanSolid is not used here, so the model is kept
                        // either way.
                        CheckAndCleanSolid((LibraryCreateModel));
                    }
                    return true;
                }
            }
            return false;
        }



        public unsafe void FinishLibraryModel([MarshalAs(UnmanagedType.U1)] bool stl, string name)
        {
            if (stl)
            {
                Module1.LiTriangleSolidEnd(LibraryCreateModel, 0.5, 0);
            }
            // On success the library buffer owns the model under the given name. Otherwise the
            // model is destroyed.
            if (!(FinishLibraryModel(libTree.GetNodeWithName(name))))
            {
                Module1.MwPrimitiveDestroy(LibraryCreateModel);
            }
            else
            {
                // stlLibBuffer is where MoveLibrarySolids, RotateLibrarySolids and
                // CreateDevicesOfNode look models up by name.
                stlLibBuffer.Add(name, LibraryCreateModel);
            }
        }



        /// <summary>
        /// AxesCreated is set once the whole machine tree has been walked.
        /// </summary>
        public void CreateMachineAxes()
        {
            CreateNodeAxes(mchTree.Root);
            AxesCreated = true;
        }



        /// <summary>
        /// Runs DoAfterLoadCommands from the machine root. CreateDevices runs it again on each new
        /// device subtree.
        /// </summary>
        public void ProcessAfterLoadCommands()
        {
            DoAfterLoadCommands(mchTree.Root);
        }



        /// <summary>
        /// Applies library offsets and rotations from the library root down.
        /// </summary>
        public void ProcessAfterLibraryLoadCommands()
        {
            DoAfterLibraryLoadCommands(libTree.Root);
        }



        /// <summary>
        /// Empties mchAxes from the front, disposing each axis after it leaves the list. Node
        /// MchAxis references are not cleared here.
        /// </summary>
        public void DestroyAxes()
        {
            IDisposable res;
            MCHAxis axis;
            if (0 < mchAxes.Count)
            {
                do
                {
                    axis = mchAxes[0];
                    mchAxes.RemoveAt(0);
                    res = (axis);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                } while (0 < mchAxes.Count);
            }
        }



        /// <summary>
        /// Empties Stocks from the front, disposing each stock after it leaves the list.
        /// </summary>
        public void DestroyStocks()
        {
            IDisposable res;
            Stock st;
            if (0 < Stocks.Count)
            {
                do
                {
                    st = Stocks[0];
                    Stocks.RemoveAt(0);
                    res = (st);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                } while (0 < Stocks.Count);
            }
        }



        /// <summary>
        /// Empties the given list from the front. DestroyEngine passes Tools.
        /// </summary>
        public void DestroyTools(List<Tool> tools)
        {
            IDisposable res;
            Tool tl;
            if (0 < tools.Count)
            {
                do
                {
                    tl = tools[0];
                    tools.RemoveAt(0);
                    res = (tl);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                }
                while (0 < tools.Count);
            }
        }



        /// <summary>
        /// Empties VisibleObjects from the front, disposing each entry.
        /// </summary>
        public void DestroyVisibleObjects()
        {
            IDisposable res;
            VisibleObject ro;
            if (0 < VisibleObjects.Count)
            {
                do
                {
                    ro = VisibleObjects[0];
                    VisibleObjects.RemoveAt(0);
                    res = (ro);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                } while (0 < VisibleObjects.Count);
            }
        }



        /// <summary>
        /// Empties the given list from the front. DestroyEngine passes RuntimeObjects.
        /// </summary>
        public void DestroyRuntimeObjects(List<RuntimeObject> runtimeObjects)
        {
            IDisposable res;
            RuntimeObject ro;
            if (0 < runtimeObjects.Count)
            {
                do
                {
                    ro = runtimeObjects[0];
                    runtimeObjects.RemoveAt(0);
                    res = (ro);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                } while (0 < runtimeObjects.Count);
            }
        }



        /// <summary>
        /// Empties LinkedObjects, disposing each entry only when it implements IDisposable.
        /// </summary>
        public void DestroyLinkedObjects()
        {
            LinkedObject lo;
            if (0 < LinkedObjects.Count)
            {
                do
                {
                    lo = LinkedObjects[0];
                    LinkedObjects.RemoveAt(0);
                    if (lo is IDisposable)
                    {
                        ((IDisposable)(lo)).Dispose();
                    }
                }
                while (0 < LinkedObjects.Count);
            }
        }



        /// <summary>
        /// Empties CommandButtons. Light buttons are the same objects, but LightButtons itself is
        /// not emptied here.
        /// </summary>
        public void DestroyCommandButtons()
        {
            CommandButton cb;
            if (0 < CommandButtons.Count)
            {
                do
                {
                    cb = CommandButtons[0];
                    CommandButtons.RemoveAt(0);
                    if (cb is IDisposable)
                    {
                        ((IDisposable)(cb)).Dispose();
                    }
                } while (0 < CommandButtons.Count);
            }
        }



        /// <summary>
        /// Empties ShowHideButtons, disposing each entry only when it implements IDisposable.
        /// </summary>
        public void DestroyShowHideButtons()
        {
            ShowHideButton shb;
            if (0 < ShowHideButtons.Count)
            {
                do
                {
                    shb = ShowHideButtons[0];
                    ShowHideButtons.RemoveAt(0);
                    if (shb is IDisposable)
                    {
                        ((IDisposable)(shb)).Dispose();
                    }
                } while (0 < ShowHideButtons.Count);
            }
        }



        /// <summary>
        /// Empties ClickObjects from the front, disposing each entry.
        /// </summary>
        public void DestroyClickObjects()
        {
            IDisposable res;
            ClickObject cl;
            if (0 < ClickObjects.Count)
            {
                do
                {
                    cl = ClickObjects[0];
                    ClickObjects.RemoveAt(0);
                    res = (cl);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                }
                while (0 < ClickObjects.Count);
            }
        }



        /// <summary>
        /// Empties IdObjects from the front, disposing each entry without calling
        /// ReleaseToolIdObject.
        /// </summary>
        public void DestroyIdObjects()
        {
            IDisposable res;
            IdObject id;
            if (0 < IdObjects.Count)
            {
                do
                {
                    id = IdObjects[0];
                    IdObjects.RemoveAt(0);
                    res = (id);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                } while (0 < IdObjects.Count);
            }
        }



        /// <summary>
        /// Empties SpecialFunctionObjects, disposing each entry only when it implements
        /// IDisposable.
        /// </summary>
        public void DestroySpecialFunctionObjects()
        {
            SpecialFunctionObject sfo;
            if (0 < SpecialFunctionObjects.Count)
            {
                do
                {
                    sfo = SpecialFunctionObjects[0];
                    SpecialFunctionObjects.RemoveAt(0);
                    if (sfo is IDisposable)
                    {
                        ((IDisposable)(sfo)).Dispose();
                    }
                }
                while (0 < SpecialFunctionObjects.Count);
            }
        }



        /// <summary>
        /// Refreshes every tool from memory once per cycle. Changed tools are rebuilt and missing
        /// ones are built.
        /// </summary>
        public unsafe void UpdateTools()
        {
            Tool tl;
            bool tool_enabled;
            List<Tool>.Enumerator n = Tools.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    tl = n.Current;
                    // The sizes are read into a separate variable first, so both the size read and
                    // the position read always run. A short-circuit would skip the position read.
                    tool_enabled = MemoryManager.GetValues(ref tl.RuntimeSizes);
                    // A changed size or position rebuilds the tool. An unchanged tool that has no
                    // solid and is not runtime-defined gets built once. It tries an existing solid
                    // first, then a profile, and only then the default shape.
                    if ((MemoryManager.GetValues(ref tl.RuntimePosition) || tool_enabled))
                    {
                        tl.Update(Viewport, Session);
                    }
                    else if ((tl.Solid == null && !tl.IsRuntimeDefined()))
                    {
                        // An invisible tool without a solid is left unbuilt for as long as it
                        // stays invisible.
                        if (tl.Visible)
                        {
                            if (!tl.CreateFromSolid(Session) && !tl.CreateFromProfile(Session))
                            {
                                tl.Create(Viewport, Session);
                            }
                        }
                    }
                } while (n.MoveNext());
            }
        }



        /// <summary>
        /// Example: a stock whose reload value changes to 1 is rebuilt even when its sizes are
        /// unchanged. With reload 0 and only the position changed, it is only repositioned.
        /// </summary>
        public unsafe void UpdateStocks()
        {
            Stock st;
            bool force_upd, position_changed;
            List<Stock>.Enumerator n = Stocks.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    st = n.Current;
                    // Locked stocks are skipped. LoadStocksFromSTL sets Locked while it replaces a
                    // stock's solid.
                    if (!st.Locked)
                    {
                        force_upd = false;
                        if (st.Reload.Enabled && MemoryManager.GetValue(ref st.Reload))
                        {
                            // Only a reload value of exactly 1 forces a rebuild. Any other value
                            // read from the reload address is ignored.
                            force_upd = (st.Reload.ActVal == 1 ? true : false);
                        }
                        // GetValues is placed left of the OR so the size read still runs when a
                        // reload has already forced the update.
                        force_upd = MemoryManager.GetValues(ref st.RuntimeSizes) || force_upd;
                        position_changed = MemoryManager.GetValues(ref st.RuntimePosition);
                        // A forced update rebuilds the stock. A stock with no solid is created;
                        // a workpiece (a stock with an ID) builds its own, as its assembly is its
                        // holder's. Otherwise only the position is refreshed, and only when it
                        // changed.
                        if (force_upd)
                        {
                            st.Update(Viewport, Session);
                        }
                        else if ((st.Solid == null && !st.IsRuntimeDefined()))
                        {
                            if (st.ID != 0 || !st.CreateFromSolid(Viewport, Session))
                            {
                                st.Create(Viewport, Session);
                            }
                        }
                        else if (position_changed)
                        {
                            st.UpdatePosition();
                        }
                    }
                } while (n.MoveNext());
            }
        }



        /// <summary>
        /// Returns true when any axis reading or axis variable changed this cycle. DoSimulation
        /// then runs the cut.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool UpdateAxes()
        {
            bool res;
            MCHAxis axis, ax;
            res = false;
            List<MCHAxis>.Enumerator n = mchAxes.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    axis = n.Current;
                    if (axis.Axis != null)
                    {
                        if (!axis.IsFromVariable)
                        {
                            // GetValue stays on the left of the OR so every axis address is read
                            // on every cycle, even after an earlier axis has already reported a
                            // change.
                            res = MemoryManager.GetValue(ref axis.memAddress) || res;
                        }
                        else
                        {
                            res = (axis.VariableChanged || res);
                            // The variable-change flag is consumed here. It is raised again only
                            // by UpdateXilogVariablesDatabase.
                            axis.VariableChanged = false;
                        }
                    }
                } while (n.MoveNext());
                // When any single axis changed, all axes are moved, not only the one that changed.
                if ((res))
                {
                    List<MCHAxis>.Enumerator n2 = mchAxes.GetEnumerator();
                    if (n2.MoveNext())
                    {
                        do
                        {
                            ax = n2.Current;
                            if (ax.Axis != null)
                            {
                                Module1.LiViMachineAxisMove((ax.Axis), ax.GetPos(), 0);
                            }
                        } while (n2.MoveNext());
                    }
                }
            }
            return res;
        }



        /// <summary>
        /// Returns true when any visibility was applied. Example: a PLC_V value changing from 0 to
        /// 5 shows the assembly, and a change back to 0 hides it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool UpdateVisibleObjects()
        {
            VisibleObject ro;
            void* r_ass;
            bool res;
            res = false;
            List<VisibleObject>.Enumerator n = VisibleObjects.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    ro = n.Current;
                    if (MemoryManager.GetValue(ref ro.memAddress) || ForceVisibleObjectsRefresh)
                    {
                        r_ass = (ro.Assembly);
                        if (r_ass != null)
                        {
                            SetAssemblyVisible(r_ass, ro.memAddress.ActVal != 0);
                        }
                        res = true;
                    }
                } while (n.MoveNext());
            }
            // The forced refresh lasts for one pass only.
            ForceVisibleObjectsRefresh = false;
            return res;
        }



        /// <summary>
        /// Same per-object rule as UpdateStocks, but without the lock flag, workpiece IDs or the
        /// CreateFromSolid attempt.
        /// </summary>
        public unsafe void UpdateRuntimeObjects()
        {
            RuntimeObject ro;
            bool position_changed, force_upd;
            List<RuntimeObject>.Enumerator n = RuntimeObjects.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    ro = n.Current;
                    force_upd = false;
                    // A reload value of 1 forces a rebuild, as for stocks.
                    if (ro.Reload.Enabled && MemoryManager.GetValue(ref ro.Reload))
                    {
                        force_upd = (ro.Reload.ActVal == 1 ? true : false);
                    }
                    // The size read is kept left of the OR so it runs even when the reload already
                    // forced the update.
                    force_upd = MemoryManager.GetValues(ref ro.RuntimeSizes) || force_upd;
                    position_changed = MemoryManager.GetValues(ref ro.RuntimePosition);
                    if (force_upd)
                    {
                        ro.Update(Viewport, Session);
                    }
                    else if ((ro.Solid == null && !ro.IsRuntimeDefined()))
                    {
                        ro.Create(Viewport, Session);
                    }
                    else if (position_changed)
                    {
                        ro.UpdatePosition();
                    }
                } while (n.MoveNext());
            }
        }



        /// <summary>
        /// Example: links A and B share an assembly and A reads 1. B goes to 1 and then back to 0;
        /// B's release calls SetLink(false), and A's SetLink(true) is applied again. A value other
        /// than 0 or 1 releases the link without reapplying the others.
        /// </summary>
        public unsafe void UpdateLinkedObjects()
        {
            LinkedObject lo;
            LinkedObject loo;
            List<LinkedObject>.Enumerator n = LinkedObjects.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    lo = n.Current;
                    if (MemoryManager.GetValue(ref lo.memAddress))
                    {
                        lo.SetLink(lo.memAddress.ActVal == 1);
                        // When a link is released, other links on the same assembly that are still
                        // active are applied again. The last active link therefore stays in
                        // effect.
                        if (lo.memAddress.ActVal == 0)
                        {
                            List<LinkedObject>.Enumerator n2 = LinkedObjects.GetEnumerator();
                            if (n2.MoveNext())
                            {
                                do
                                {
                                    loo = n2.Current;
                                    if ((loo.Assembly == lo.Assembly && loo.memAddress.ActVal == 1))
                                    {
                                        loo.SetLink(true);
                                    }
                                } while (n2.MoveNext());
                            }
                        }
                    }
                } while (n.MoveNext());
            }
        }



        /// <summary>
        /// Applies the pending tools and devices databases first, so the ID objects built below use
        /// them.
        /// </summary>
        public void UpdateIdObjects()
        {
            if (RequestXilogToolsDatabaseUpdate != "")
            {
                UpdateXilogToolsDatabase(RequestXilogToolsDatabaseUpdate);
                RequestXilogToolsDatabaseUpdate = "";
            }
            // The devices database is applied only once the library is loaded, because
            // CreateDevices copies nodes from the library tree.
            if ((RequestXilogDevicesDatabaseUpdate != "" && LibraryLoaded))
            {
                if (xilogManager != null)
                {
                    xilogManager.ClearDevices();
                    xilogManager.LoadDevicesDatabase(RequestXilogDevicesDatabaseUpdate);
                    CreateDevices();
                }
                // The devices request is cleared even when there is no database manager.
                RequestXilogDevicesDatabaseUpdate = "";
            }
            List<IdObject>.Enumerator n = IdObjects.GetEnumerator();
            if (n.MoveNext())
            {
                IdObject id;
                do
                {
                    id = n.Current;
                    // A changed ID value or a pending fixed ID triggers the update. Tool objects
                    // are released first, so any existing geometry is removed before new geometry
                    // is built.
                    if (MemoryManager.GetValue(ref id.memAddress) || id.HasToCreateFix)
                    {
                        if (id != null)
                        {
                            if (id.IsTool || id.IsToolOnToolChanger)
                            {
                                ReleaseToolIdObject(id);
                            }
                        }
                        // An ID value of 0 only releases the object. Positive values, or a pending
                        // fixed ID, create the object again from the database.
                        if (id.memAddress.ActVal > 0 || id.HasToCreateFix)
                        {
                            CreateIdObject(id);
                        }
                    }
                } while (n.MoveNext());
            }
        }



        public void UpdateXilogWorkpiecesSteps()
        {
            // Only one workpiece database request is applied per simulation cycle. The rest stay
            // queued in order.
            if (RequestXilogWorkpiecesDatabaseUpdates.Count > 0)
            {
                UpdateXilogWorkpiecesDatabase(RequestXilogWorkpiecesDatabaseUpdates[0]);
                RequestXilogWorkpiecesDatabaseUpdates.RemoveAt(0);
            }
        }



        /// <summary>
        /// A pending variables file is loaded once. UpdateAxes then moves the variable axes whose
        /// value changed.
        /// </summary>
        public void UpdateXilogVariables()
        {
            if ((RequestXilogVariablesDatabaseUpdate != ""))
            {
                UpdateXilogVariablesDatabase(RequestXilogVariablesDatabaseUpdate);
                RequestXilogVariablesDatabaseUpdate = "";
            }
        }



        /// <summary>
        /// Reads each light button's address. A change sets LightButtonsChanged, which this method
        /// never clears.
        /// </summary>
        public void UpdateLightButtons()
        {
            CommandButton lb;
            List<CommandButton>.Enumerator n = LightButtons.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    lb = (n.Current);
                    if (MemoryManager.GetValue(ref lb.rAddress))
                    {
                        LightButtonsChanged = true;
                    }
                } while (n.MoveNext());
            }
        }



        /// <summary>
        /// Runs each special function whose read value changed this cycle.
        /// </summary>
        public unsafe void UpdateSpecialFunctionObjects()
        {
            SpecialFunctionObject sfo;
            Stock st;
            List<Stock>.Enumerator n;
            List<Stock>.Enumerator n2;
            List<SpecialFunctionObject>.Enumerator n3 = SpecialFunctionObjects.GetEnumerator();
            if (n3.MoveNext())
            {
                do
                {
                    sfo = n3.Current;
                    if (MemoryManager.GetValue(ref sfo.rAddress))
                    {
                        // STOCKS_TOUCH acts on every stock. LOAD_MW and SAVE_MW act only on the
                        // stock whose assembly matches this object's assembly.
                        switch (sfo.Type)
                        {
                            case SpecialFunctionType.STOCKS_TOUCH:
                                if (sfo.wAddress.Enabled)
                                {
                                    // Because ActVal starts at 0 here, a change to any value other
                                    // than 1 writes 0 to the write address.
                                    sfo.wAddress.ActVal = 0;
                                }
                                if (sfo.rAddress.ActVal == 1)
                                {
                                    n = Stocks.GetEnumerator();
                                    if (n.MoveNext())
                                    {
                                        do
                                        {
                                            st = n.Current;
                                            sfo.PerformAction(st, null, null, null);
                                        } while (n.MoveNext());
                                    }
                                }
                                if (sfo.wAddress.Enabled)
                                {
                                    MemoryManager.SetValue(ref sfo.wAddress);
                                }
                                break;
                            case SpecialFunctionType.COLLISION_ENABLE:
                                // COLLISION_ENABLE runs on every change, whatever the new value.
                                sfo.PerformAction(null, null, null, null);
                                break;
                            case SpecialFunctionType.LOAD_MW:
                            case SpecialFunctionType.SAVE_MW:
                                if (sfo.rAddress.ActVal == 1)
                                {
                                    n2 = Stocks.GetEnumerator();
                                    if (n2.MoveNext())
                                    {
                                        do
                                        {
                                            st = n2.Current;
                                            if (st.Assembly == sfo.Assembly)
                                            {
                                                sfo.PerformAction(st, Viewport, Session, ViewLock);
                                                break;
                                            }
                                        } while (n2.MoveNext());
                                    }
                                }
                                break;
                        }
                    }
                } while (n3.MoveNext());
            }
        }



        /// <summary>
        /// Marks every runtime object on the given assembly as not visible. ExecuteShowHideButton
        /// calls this when an assembly is hidden.
        /// </summary>
        public unsafe void HideUncreatedRuntimeObjects(void* assembly)
        {
            RuntimeObject ro;
            List<RuntimeObject>.Enumerator n = RuntimeObjects.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    ro = n.Current;
                    if (ro.Assembly == assembly)
                    {
                        ro.Visible = false;
                    }
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Runs one simulation cycle, and only when the memory manager has a read buffer. Objects
        /// are updated before the axes are moved and the cut is performed, so new tools and stocks
        /// are in place when the cut runs.
        /// </summary>
        public unsafe void DoSimulation()
        {
            uint lt_res;
            // Without a read buffer the whole cycle, drawing included, is skipped.
            if (MemoryManager.ReadMemory != null)
            {
                // An orthographic change requested during simulation is applied here, at the start
                // of the next cycle.
                if (OrthographicViewChangeRequest)
                {
                    ResetToDefaultView();
                    ViewFit();
                    OrthographicViewChangeRequest = false;
                }
                // Stocks are refreshed before the special functions that act on them.
                UpdateRuntimeObjects();
                UpdateStocks();
                UpdateVisibleObjects();
                UpdateLinkedObjects();
                UpdateSpecialFunctionObjects();
                UpdateTools();
                UpdateLightButtons();
                if (XilogEnabled)
                {
                    UpdateIdObjects();
                    UpdateXilogWorkpiecesSteps();
                    UpdateXilogVariables();
                }
                // In a cycle where an axis moved, Display is called only if a screenshot is saved.
                if (UpdateAxes())
                {
                    SimIdle = 0;
                    Monitor.Enter(ViewLock);
                    try
                    {
                        // The cut changes session solids, so it runs under ViewLock.
                        lt_res = Module1.LiViPerformCut(Session);
                    }
                    finally
                    {
                        Monitor.Exit(ViewLock);
                    }
                    // Bit 4096 of the cut result triggers the stock split. Bit 1024 triggers the
                    // clash handling.
                    if ((lt_res & 4096) != 0)
                    {
                        PerformStockSplit();
                    }
                    // Rapid collisions are checked on every cycle in which an axis moved, whatever
                    // the cut result.
                    ScreenShotRequest = (PerformRapidCollisionsCheck() || ScreenShotRequest);
                    if ((lt_res & 1024) != 0)
                    {
                        ScreenShotRequest = (PerformClash() || ScreenShotRequest);
                    }
                }
                else
                {
                    Display();
                    // SimIdle counts cycles without axis motion. It is capped at 100 and reset to
                    // 0 whenever an axis moves.
                    if (SimIdle < 100)
                    {
                        SimIdle = SimIdle + 1;
                    }
                }
                // A screenshot request is cleared even when screenshots are disabled. Dynamic
                // collision colours are reset in both cases.
                if (ScreenShotRequest)
                {
                    if (ScreenShotsEnabled)
                    {
                        Display();
                        SaveScreenShotToFile();
                        WriteCollisionIndex();
                    }
                    if (0 < DynamicCollisionList.Count)
                    {
                        ResetDynamicCollisionColors();
                    }
                    ScreenShotRequest = false;
                }
            }
        }



        /// <summary>
        /// True when at least one stock exists, including stocks added by splits.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool StocksArePresent()
        {
            return (0 < Stocks.Count);
        }



        /// <summary>
        /// Replaces each stock's solid with an STL file. The default names are stock1.stl,
        /// stock2.stl, and so on. The counter advances only for stocks that have an assembly.
        /// Stocks whose file is missing keep their current state.
        /// </summary>
        public unsafe void LoadStocksFromSTL([MarshalAs(UnmanagedType.U1)] bool binary, string fileName)
        {
            int cnt;
            _prim* prim_pr;
            _iobuf* iob;
            sbyte* fn;
            String str;
            _LtSessionPrim* session_prim;
            cnt = 1;
            List<Stock>.Enumerator n = Stocks.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    Stock st = n.Current;
                    if (st.Assembly != null)
                    {
                        // Locked keeps UpdateStocks away from the stock while its solid is
                        // replaced. ReleaseToUpdate runs under ViewLock.
                        st.Locked = true;
                        Monitor.Enter(ViewLock);
                        try
                        {
                            st.ReleaseToUpdate();
                        }
                        finally
                        {
                            Monitor.Exit(ViewLock);
                        }
                        if (fileName == "")
                        {
                            // The counter advances before the file check, so a missing file still
                            // uses up its number. Example: with stock2.stl missing, the third
                            // stock still reads stock3.stl.
                            str = "stock" + cnt + ".stl";
                            cnt=cnt+1;
                        }
                        else
                        {
                            str = PrepareStockFileName(fileName, cnt, Stocks.Count);
                            cnt=cnt+1;
                        }
                        if (System.IO.File.Exists(str))
                        {
                            fn = ((sbyte*)(System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi((str)).ToPointer()));
                            iob = (Module1.MwFileOpen(fn, 1));
                            if (iob != null)
                            {
                                // binary chooses between binary and text STL input.
                                prim_pr = (Module1.LiMWUSolidCreateFromSTLFile(iob, ((binary ? 1 : 0)), 2, 0, 0.01, 1));
                                Module1.MwFileClose(iob);
                                if (prim_pr != null)
                                {
                                    // A solid that fails the check is left out, and the stock
                                    // stays released.
                                    if (CheckAndCleanSolid(prim_pr))
                                    {
                                        Monitor.Enter(ViewLock);
                                        try
                                        {
                                            // The new prim is added to the session, enabled,
                                            // placed in the stock's assembly and bound to the
                                            // stock, all under ViewLock.
                                            session_prim = (Module1.LiSessionAddPrim((Session), prim_pr));
                                            Module1.LiViSolidSetEnabled(session_prim, 1);
                                            Module1.LiViAssemblyAddSolid((st.Assembly), session_prim);
                                            st.CreateFromSolid(Viewport, Session, session_prim);
                                            st.UpdatePosition();
                                        }
                                        finally
                                        {
                                            Monitor.Exit(ViewLock);
                                        }
                                    }
                                }
                            }
                            // The unmanaged name is freed only in this branch, which is where it
                            // was allocated.
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(((System.IntPtr)(fn)));
                        }
                        // The stock is unlocked even when loading failed, so UpdateStocks can
                        // rebuild it.
                        st.Locked = false;
                    }
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Saves each stock to its own MW file, numbered from 1 in Stocks order. Every stock takes
        /// a number here, including those without an assembly.
        /// </summary>
        public unsafe void OutputStocksAsMW(string fileName)
        {
            int cnt;
            String filename;
            cnt = 1;
            List<Stock>.Enumerator n = Stocks.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    Stock st = n.Current;

                    if (fileName == "")
                    {
                        filename = "stock" + cnt + ".mw";
                        cnt=cnt+1;
                    }
                    else
                    {
                        // A single stock uses the given name unchanged. Otherwise trailing digits
                        // and underscores are trimmed and "_n" is appended.
                        filename = PrepareStockFileName(fileName, cnt, Stocks.Count);
                        cnt=cnt+1;
                    }
                    st.SaveToMWFile(filename);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Loads stocks from MW files named the way OutputStocksAsMW writes them, passing ViewLock
        /// to each load.
        /// </summary>
        public unsafe void LoadStocksFromMW(string fileName)
        {
            int cnt;
            String filename;
            cnt = 1;
            List<Stock>.Enumerator n = Stocks.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    Stock st = n.Current;

                    if (fileName == "")
                    {
                        filename = "stock" + cnt + ".mw";
                        cnt=cnt+1;
                    }
                    else
                    {
                        filename = PrepareStockFileName(fileName, cnt, Stocks.Count);
                        cnt=cnt+1;
                    }
                    st.LoadFromMWFile(filename, Session, ViewLock);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Parses one button definition. The first parameter is the type, or SPACE; option keys set
        /// the colour and the function text; PLC_R makes it a light button; PLC_W gives the write
        /// addresses. The button gets the panel and is appended to CommandButtons, where its
        /// position is its tag.
        /// </summary>
        public void AddCommandButtonFromString(string line, int panel)
        {
            CommandButton btn;
            String s = null;
            MachineConfiguration cfg = null;
            try
            {
                cfg = new MachineConfiguration();
                cfg.Create(line);
                // A SPACE entry creates no button at all, so it takes no tag.
                if (cfg.FirstParameter != "SPACE")
                {
                    btn = new CommandButton();
                    btn.SetType(cfg.FirstParameter);
                    if (btn.Type == CommandButtonType.AxisSelector)
                    {
                        // An axis selector's function starts as the second parameter. A function
                        // option below still replaces it.
                        btn.Function = cfg.SecondParameter();
                        if (cfg.TryGetValue("GROUP",ref s))
                        {
                            // An axis selector's group is appended after a "§" separator in
                            // Function.
                            btn.Function = btn.Function + "§" + s;
                        }
                    }
                    // Only the first colour key found, in the order WHITE, GREEN, BLACK, BLUE, is
                    // used.
                    if (cfg.TryGetValue("WHITE",ref s))
                    {
                        btn.Color = "WHITE";
                    }
                    else if (cfg.TryGetValue("GREEN",ref s))
                    {
                        btn.Color = "GREEN";
                    }
                    else if (cfg.TryGetValue("BLACK",ref s))
                    {
                        btn.Color = "BLACK";
                    }
                    else if (cfg.TryGetValue("BLUE",ref s))
                    {
                        btn.Color = "BLUE";
                    }
                    // Function keys are tested in a fixed order and only the first one present
                    // applies. Example: CYCLE with the value "2" gives "CYCLE 2".
                    if (cfg.TryGetValue("CYCLE",ref s))
                    {
                        btn.Function = "CYCLE";
                        if (s != "")
                        {
                            btn.Function = btn.Function + " " + s;
                        }
                    }
                    else if (cfg.TryGetValue("ON",ref s))
                    {
                        btn.Function = "ON";
                    }
                    else if (cfg.TryGetValue("STOP",ref s))
                    {
                        btn.Function = "STOP";
                    }
                    else if (cfg.TryGetValue("RESET",ref s))
                    {
                        // RESET is stored with "//" as its function text.
                        btn.Function = "//";
                    }
                    else if (cfg.TryGetValue("SPINDLE",ref s))
                    {
                        btn.Function = "SPINDLE";
                    }
                    else if (cfg.TryGetValue("DOOR",ref s))
                    {
                        btn.Function = "DOOR";
                    }
                    else if (cfg.TryGetValue("CARPET",ref s))
                    {
                        btn.Function = "CARPET";
                    }
                    else if (cfg.TryGetValue("TEXT",ref s))
                    {
                        btn.Function = s;
                    }
                    else if (cfg.TryGetValue("PLUS",ref s))
                    {
                        btn.Function = "+";
                    }
                    else if (cfg.TryGetValue("MINUS",ref s))
                    {
                        btn.Function = "-";
                    }
                    else if (cfg.TryGetValue("NO_HOOD",ref s))
                    {
                        btn.Function = "NO HOOD";
                    }
                    else if (cfg.TryGetValue("CHG_UT",ref s))
                    {
                        btn.Function = "CHG_UT";
                    }
                    else if (cfg.TryGetValue("VACUUM",ref s))
                    {
                        btn.Function = "VACUUM";
                    }
                    else if (cfg.TryGetValue("VACUUM_1_0",ref s))
                    {
                        // VACUUM_1_0 also yields VACUUM, with its value appended after a space
                        // when the value is non-empty.
                        btn.Function = "VACUUM";
                        if (s != "")
                        {
                            btn.Function = btn.Function + " " + s;
                        }
                    }
                    // An emergency button always gets "EM", overriding any function option chosen
                    // above.
                    if (btn.Type == CommandButtonType.Emergency)
                    {
                        btn.Function = "EM";
                    }
                    if (cfg.TryGetValue("PLC_R",ref s))
                    {
                        MemoryManager.SetAsReadAddress();
                        MemoryManager.GetAddressAndType(s, ref btn.rAddress);
                        // A button with PLC_R goes into LightButtons and, at the end, into
                        // CommandButtons as well. That is why light button tags are looked up in
                        // CommandButtons.
                        LightButtons.Add(btn);
                    }
                    if (cfg.TryGetValue("PLC_W",ref s))
                    {
                        if (btn.Type == CommandButtonType.ThreePosLightSelector)
                        {
                            MemoryManager.SetAsWriteAddress();
                            // A three-position selector takes two write addresses from PLC_W, in
                            // order left then right. Every other type uses only the left address.
                            MemoryManager.GetAddressAndType(CommonFunctions.ExtractStringFromOptions(ref s), ref btn.wAddressLeft);
                            MemoryManager.GetAddressAndType(CommonFunctions.ExtractStringFromOptions(ref s), ref btn.wAddressRight);
                        }
                        else
                        {
                            btn.CheckAdditionalOptions(ref s, true);
                            MemoryManager.SetAsWriteAddress();
                            MemoryManager.GetAddressAndType(s, ref btn.wAddressLeft);
                        }
                    }
                    btn.Panel = panel;
                    CommandButtons.Add(btn);
                }
            }
            finally
            {
                // The temporary configuration is disposed even when parsing throws.
                if (cfg != null)
                {
                    cfg.Dispose();
                }
            }
        }



        /// <summary>
        /// Restarts the enumeration at the first command button.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetFirstCommandButton(ref string text, ref int tag, ref int panel, ref CommandButtonType type)
        {
            CommandButtonsIndex = 0;
            return GetActualCommandButton(ref text, ref tag, ref panel, ref type);
        }



        /// <summary>
        /// Continues from the cursor that the previous call already advanced.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetNextCommandButton(ref string text, ref int tag, ref int panel, ref CommandButtonType type)
        {
            return GetActualCommandButton(ref text, ref tag, ref panel, ref type);
        }



        /// <summary>
        /// Writes a scaled value to the left address. A value of 0 writes wMinVal and 100 writes
        /// wMaxVal. Integer division truncates, so min 0, max 10 and value 33 give 330 / 100 = 3.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ExecuteCommandButton(int tag, int value)
        {
            // Button tags are 1-based: tag 1 is CommandButtons[0]. Tag 0 and out-of-range tags
            // return false.
            tag = tag - 1;
            if (tag >= 0 && tag < CommandButtons.Count)
            {
                if (CommandButtons[tag].wAddressLeft.Enabled)
                {
                    int min;
                    min = CommandButtons[tag].wMinVal;
                    // The written value is min plus (max minus min) times value divided by 100, in
                    // integer arithmetic. Example with min 20, max 220 and value 50:
                    // 20 + (220 - 20) * 50 / 100 = 120.
                    CommandButtons[tag].wAddressLeft.ActVal = min + (CommandButtons[tag].wMaxVal - min) * value / 100;
                    MemoryManager.SetValue(ref CommandButtons[tag].wAddressLeft);
                }
                // A valid tag returns true even when the button has no write address.
                return true;
            }
            return false;
        }



        /// <summary>
        /// Click handler. Selectors toggle, axis selectors write their value, and other types write
        /// nothing, though a valid tag still returns true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ExecuteCommandButton(int tag)
        {
            tag = tag - 1;
            if (tag >= 0 && tag < CommandButtons.Count)
            {
                if (CommandButtons[tag].Type == CommandButtonType.Selector || CommandButtons[tag].Type == CommandButtonType.KeySelector)
                {
                    if (CommandButtons[tag].wAddressLeft.Enabled)
                    {
                        // Selector and key selector buttons toggle between 0 and 1. Any non-zero
                        // value becomes 0.
                        CommandButtons[tag].wAddressLeft.ActVal = (CommandButtons[tag].wAddressLeft.ActVal == 0 ? 1 : 0);
                        MemoryManager.SetValue(ref CommandButtons[tag].wAddressLeft);
                    }
                }
                else if (CommandButtons[tag].Type == CommandButtonType.AxisSelector && CommandButtons[tag].wAddressLeft.Enabled)
                {
                    // An axis selector writes its own AxisSelector value. It does not toggle.
                    CommandButtons[tag].wAddressLeft.ActVal = CommandButtons[tag].AxisSelector;
                    MemoryManager.SetValue(ref CommandButtons[tag].wAddressLeft);
                }
                return true;
            }
            return false;
        }



        /// <summary>
        /// Press handler that writes 1 to one address while the mouse button is held.
        /// ExecuteCommandButtonMouseUp writes the matching 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ExecuteCommandButtonMouseDown(int tag, System.Windows.Input.MouseButtonEventArgs e)
        {
            tag = tag - 1;
            if (tag >= 0 && tag < CommandButtons.Count)
            {
                // The left mouse button takes priority. The right address is written only when the
                // left one is not pressed or is disabled.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && CommandButtons[tag].wAddressLeft.Enabled)
                {
                    CommandButtons[tag].wAddressLeft.ActVal = 1;
                    MemoryManager.SetValue(ref CommandButtons[tag].wAddressLeft);
                }
                else if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed && CommandButtons[tag].wAddressRight.Enabled)
                {
                    CommandButtons[tag].wAddressRight.ActVal = 1;
                    MemoryManager.SetValue(ref CommandButtons[tag].wAddressRight);
                }
                return true;
            }
            return false;
        }



        /// <summary>
        /// Release handler paired with ExecuteCommandButtonMouseDown.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ExecuteCommandButtonMouseUp(int tag, System.Windows.Input.MouseButtonEventArgs e)
        {
            tag = tag - 1;
            if (tag >= 0 && tag < CommandButtons.Count)
            {
                // On mouse up both addresses are reset to 0, whichever button was pressed.
                if (CommandButtons[tag].wAddressLeft.Enabled)
                {
                    CommandButtons[tag].wAddressLeft.ActVal = 0;
                    MemoryManager.SetValue(ref CommandButtons[tag].wAddressLeft);
                }
                if (CommandButtons[tag].wAddressRight.Enabled)
                {
                    CommandButtons[tag].wAddressRight.ActVal = 0;
                    MemoryManager.SetValue(ref CommandButtons[tag].wAddressRight);
                }
                return true;
            }
            return false;
        }



        /// <summary>
        /// Restarts the enumeration at the first show/hide button.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetFirstShowHideButton(ref string name, ref int tag, ref bool visible)
        {
            ShowHideButtonsIndex = 0;
            return GetActualShowHideButton(ref name, ref tag, ref visible);
        }



        /// <summary>
        /// Continues from the cursor that the previous call advanced.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetNextShowHideButton(ref string name, ref int tag, ref bool visible)
        {
            return GetActualShowHideButton(ref name, ref tag, ref visible);
        }



        /// <summary>
        /// Showing forces the visible objects to be read again so PLC_V states are applied to the
        /// objects shown again. Hiding also marks the runtime objects on that assembly invisible.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ExecuteShowHideButton(int tag, [MarshalAs(UnmanagedType.U1)] bool visible)
        {
            tag = tag - 1;
            if (tag >= 0 && tag < ShowHideButtons.Count)
            {
                ShowHideButtons[tag].Visible = visible;
                // The assembly's visibility changes even when the button has no write address.
                SetAssemblyVisible(ShowHideButtons[tag].Assembly, ShowHideButtons[tag].Visible);
                if (visible)
                {
                    ForceVisibleObjectsRefresh = true;
                }
                else
                {
                    HideUncreatedRuntimeObjects(ShowHideButtons[tag].Assembly);
                }
                if (ShowHideButtons[tag].memAddress.Enabled)
                {
                    // The write address receives 1 for visible and 0 for hidden.
                    ShowHideButtons[tag].memAddress.ActVal = (!ShowHideButtons[tag].Visible ? 0 : 1);
                    MemoryManager.SetValue(ref ShowHideButtons[tag].memAddress);
                }
                if (!Simulating)
                {
                    Display();
                }
                // Returns the state just stored, so a valid tag returns the requested visibility.
                return ShowHideButtons[tag].Visible;
            }
            return false;
        }



        /// <summary>
        /// Returns an empty string for a tag outside 1 to the button count.
        /// </summary>
        public string GetNameOfSHowHideButton(int tag)
        {
            tag = tag - 1;
            if (tag >= 0 && tag < ShowHideButtons.Count)
            {
                return ShowHideButtons[tag].Name;
            }
            return "";
        }



        /// <summary>
        /// An invalid tag gives false, which a caller cannot tell apart from a hidden button.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetShowHideButtonVisible(int tag)
        {
            tag = tag - 1;
            if (tag >= 0 && tag < ShowHideButtons.Count)
            {
                return ShowHideButtons[tag].Visible;
            }
            return false;
        }



        /// <summary>
        /// Starts at index 0. Unlike command buttons, the cursor advances in GetNextLightButton,
        /// before the read.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetFirstLightButton(ref string text, ref int tag, ref int panel, ref CommandButtonType type, ref bool status)
        {
            LightButtonsIndex = 0;
            return GetActualLightButton(ref text, ref tag, ref panel, ref type, ref status);
        }



        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetNextLightButton(ref string text, ref int tag, ref int panel, ref CommandButtonType type, ref bool status)
        {
            // Example: GetFirstLightButton reads index 0, and each GetNextLightButton moves to 1,
            // 2 and so on before reading.
            LightButtonsIndex = LightButtonsIndex + 1;
            return GetActualLightButton(ref text, ref tag, ref panel, ref type, ref status);
        }



        /// <summary>
        /// True when at least one button has a PLC_R address.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool LightButtonsPresent()
        {
            return (0 < LightButtons.Count);
        }



        /// <summary>
        /// An empty path disables screenshots. The collision index address is initialised with the
        /// starting image number.
        /// </summary>
        public void SetCollisionsData(string path, int value, string addr, [MarshalAs(UnmanagedType.U1)] bool useSubFolders)
        {
            CollisionImagesPath = path;
            CollisionImageNumber = value;
            CollisionsUseDateSubFolders = useSubFolders;
            if ((path != ""))
                ScreenShotsEnabled = true;
            else
                ScreenShotsEnabled = false;
            ScreenShotRequest = false;
            // The address is decoded in write mode. ActVal is set here, but only
            // WriteCollisionIndex writes it to memory.
            MemoryManager.SetAsWriteAddress();
            MemoryManager.GetAddressAndType(addr, ref CollisionIndex);
            if (CollisionIndex.Enabled)
            {
                CollisionIndex.ActVal = value;
            }
        }



        /// <summary>
        /// Writes CollisionImageNumber to the collision index address when that address is enabled.
        /// DoSimulation calls this after saving a screenshot.
        /// </summary>
        public void WriteCollisionIndex()
        {
            if (CollisionIndex.Enabled)
            {
                CollisionIndex.ActVal = CollisionImageNumber;
                MemoryManager.SetValue(ref CollisionIndex);
            }
        }



        /// <summary>
        /// Returns the image number, not a value read back from memory.
        /// </summary>
        public int GetCollisionIndex()
        {
            return CollisionImageNumber;
        }



        /// <summary>
        /// Index 0 holds the current point. Stored points start at 1, and nr 0 or an out-of-range
        /// nr leaves the outputs unchanged.
        /// </summary>
        public void GetSelectedPoint(int nr, ref double x, ref double y, ref double z)
        {
            Double3dPoint[] points;
            if (nr > 0)
            {
                points = (SelectedPoints);
                if (nr < points.Length)
                {
                    x = points[nr].X;
                    y = points[nr].Y;
                    z = points[nr].Z;
                }
            }
        }



        /// <summary>
        /// Stores a point in slot nr. Like GetSelectedPoint it refuses slot 0, so the current point
        /// cannot be written here.
        /// </summary>
        public void SetSelectedPoint(int nr, double x, double y, double z)
        {
            Double3dPoint[] points;
            if (nr > 0)
            {
                points = (SelectedPoints);
                if (nr < points.Length)
                {
                    points[nr].X = x;
                    points[nr].Y = y;
                    points[nr].Z = z;
                }
            }
        }



        public void SetSelectedPointFromActual(int nr, ref double x, ref double y, ref double z)
        {
            Double3dPoint[] points;
            if (nr > 0)
            {
                points = (SelectedPoints);
                if (nr < points.Length)
                {
                    // Copies the current point in slot 0 into slot nr, then returns it.
                    points[nr] = (points[0]);
                    GetSelectedPoint(nr, ref x, ref y, ref z);
                }
            }
        }



        /// <summary>
        /// Draws, saves and writes the index in the same order as DoSimulation's screenshot branch,
        /// without checking ScreenShotsEnabled.
        /// </summary>
        private void PerformScreenShot()
        {
            Display();
            SaveScreenShotToFile();
            WriteCollisionIndex();
        }



        /// <summary>
        /// Splits each stock whose session solid has fallen into more than one part. The part with
        /// the largest bounds volume always stays in the original stock. With RemoveChip, smaller
        /// parts are deleted. With CheckSplit, the remaining smaller parts become new Stock
        /// objects. The loop re-reads Stocks.Count on each pass, so stocks appended here are
        /// visited in the same pass.
        /// </summary>
        private unsafe void PerformStockSplit()
        {
            Stock st;
            uint nr_of_splits;
            _LtSessionPrim** s;
            uint part;
            uint extracted;
            _prim** np;
            double[] ls;
            uint largest;
            double d;
            int cnt = 0;
            if (0 < Stocks.Count)
            {
                do
                {
                    st = Stocks[cnt];
                    // Only stocks that have a session solid can split.
                    _LtSessionPrim* ss = (st.SessionSolid);
                    if (ss != null)
                    {
                        nr_of_splits = (Module1.LiViSolidGetNumParts(ss));
                        if (nr_of_splits > 1)
                        {
                            largest = 0;
                            // Native buffer with one session-prim pointer per part. LiViSolidSplit
                            // fills it, and it is freed after the solid is unsplit.
                            s = ((_LtSessionPrim**)(Module1.MwAllocate(nr_of_splits * (uint)sizeof(_LtSessionPrim*))));
                            Module1.LiViSolidSplit(st.SessionSolid, s);
                            if (st.RemoveChip || st.CheckSplit)
                            {
                                ls=new double[nr_of_splits];
                                // The bounds volume of part 0 seeds the search. largest keeps the
                                // index of the largest part found so far and d holds its volume.
                                d = CommonFunctions.GetSessionSolidBoundsVolume(s[0]);
                                ls[0] = d;
                                part = 1;
                                if (1 < nr_of_splits)
                                {
                                    do
                                    {
                                        // Example: volumes 40, 900 and 300 end with largest at 1
                                        // and d at 900.
                                        ls[part] = CommonFunctions.GetSessionSolidBoundsVolume(s[part]);
                                        if (ls[part] > d)
                                        {
                                            largest = part;
                                            d = ls[part];
                                        }
                                        part=part+1;
                                    } while (part < nr_of_splits);
                                }
                                part = 0;
                                if (0 < nr_of_splits)
                                {
                                    do
                                    {
                                        if (st.RemoveChip && part != largest)
                                        {
                                            // A part is removed when the limit is zero, or when
                                            // its volume is at most that percentage of the largest
                                            // part. Example with volumes 1000, 30 and 200 and a
                                            // limit of 10: the 30 part is 3% and is removed, and
                                            // the 200 part is 20% and is kept.
                                            if (st.RemoveChipMaxPercent == 0 || ls[part] / d * 100 <= st.RemoveChipMaxPercent)
                                            {
                                                Module1.LiSessionRemovePrim(s[part]);
                                                // Removed parts are set to null so the CheckSplit
                                                // pass below skips them and does not extract them a
                                                // second time.
                                                s[part] = null;
                                            }
                                        }
                                        part=part+1;
                                    } while (part < nr_of_splits);
                                }
                            }
                            extracted = 0;
                            // Example: with volumes 1000, 30 and 200, RemoveChip at 10 and
                            // CheckSplit set, the 30 part was already removed, so only the 200
                            // part is extracted, into np[0]. Without RemoveChip, every smaller
                            // part is extracted.
                            if (st.CheckSplit)
                            {
                                np = ((_prim**)(Module1.MwAllocate(nr_of_splits * (uint)sizeof(_prim*))));
                                part = 0;
                                if (0 < nr_of_splits)
                                {
                                    do
                                    {
                                        if (part != largest)
                                        {
                                            if (s[part] != null)
                                            {
                                                // np is packed densely: extracted counts only the parts
                                                // actually extracted, not the original part indices.
                                                np[extracted] = Module1.LiPrimitiveSolidExtract(s[part]);
                                                extracted=extracted+1;
                                                Module1.LiSessionRemovePrim(s[part]);
                                                s[part] = null;
                                            }
                                        }
                                        part=part+1;
                                    } while (part < nr_of_splits);
                                }
                            }
                            else
                            {
                                // Without CheckSplit, np stays null and nothing is extracted.
                                np = null;
                            }
                            // The solid is unsplit only after every part that must be dropped or
                            // moved has been removed from the session. Whatever is left stays in
                            // the original stock.
                            Module1.LiViSolidUnsplit(st.SessionSolid);
                            Module1.MwDeallocate(s);
                            if (0 < extracted)
                            {
                                // New stocks are built in reverse order of extraction. Each one
                                // copies the properties of the stock it came from.
                                do
                                {
                                    extracted=extracted-1;
                                    Stock st2 = new Stock(ViewLock);
                                    Stocks.Add(st2);
                                    st2.CopyPropsFrom(st);
                                    // CreateFromPrim receives the extracted prim together with the
                                    // original stock's session solid.
                                    st2.CreateFromPrim(Viewport, Session, np[extracted], (st.SessionSolid));
                                } while (0 < extracted);
                            }
                            if (np != null)
                            {
                                Module1.MwDeallocate(np);
                            }
                        }
                    }
                    cnt=cnt+1;
                }
                while (cnt < Stocks.Count);
            }
        }



        /// <summary>
        /// Restores the saved material of each recorded prim and empties the list from the front.
        /// </summary>
        private unsafe void ResetDynamicCollisionColors()
        {
            if (0 < DynamicCollisionList.Count)
            {
                do
                {
                    IntPtr p = (DynamicCollisionList[0]);
                    Module1.RestoreMaterial((SessionPrimData*)p.ToPointer());
                    DynamicCollisionList.RemoveAt(0);
                }
                while (0 < DynamicCollisionList.Count);
            }
        }

        /// <summary>
        /// Builds whatever an ID object currently names: a tool or head from the tools database, or
        /// the workpiece operations of a stock area. The ID comes from the read value when
        /// memAddress is enabled, and otherwise from the fixed number.
        /// </summary>
        private unsafe void CreateIdObject(IdObject obj)
        {
            XilogHead head;
            int id;
            int holder_id;
            XilogTool tool;
            XilogWorkPieceBase operation;
            XilogWorkPieceSwap swap;
            // Without a database manager nothing is built, and the pending fixed ID stays set.
            if (xilogManager != null)
            {
                head = null;
                tool = null;
                id = 0;
                holder_id = 0;
                if (obj.memAddress.Enabled)
                {
                    id = obj.memAddress.ActVal;
                }
                else
                {
                    if (obj.HasToCreateFix)
                    {
                        if (obj.FixToolNr > 0)
                        {
                            id = obj.FixToolNr;
                        }
                        else if (obj.FixHolderNr > 0)
                        {
                            holder_id = obj.FixHolderNr;
                        }
                    }
                }
                // Stock IDs replay every workpiece operation for the stock area in order: create,
                // swap or split.
                if (!obj.IsTool && !obj.IsToolOnToolChanger)
                {
                    if (obj.IsStock)
                    {
                        // For stocks the read or fixed ID selects the operations within StockArea.
                        // holder_id plays no part here.
                        operation = xilogManager.GetFirstWorkPieceOperation(obj.StockArea, id);
                        if (operation != null)
                        {
                            do
                            {
                                if (operation.GetType() == typeof(XilogWorkPiece))
                                {
                                    CreateStockIdObject(obj, operation as XilogWorkPiece);
                                }
                                else if (operation.GetType() == typeof(XilogWorkPieceSwap))
                                {
                                    swap = operation as XilogWorkPieceSwap;
                                    SwapStockIdObject(obj, swap.ID, swap.HolderID);
                                }
                                else if (operation.GetType() == typeof(XilogWorkPieceSplit))
                                {
                                    SplitStockIdObject(obj, operation as XilogWorkPieceSplit);
                                }
                                operation = xilogManager.GetNextWorkPieceOperation();
                            } while (operation != null);
                        }
                    }
                }
                else if (id > 0 && xilogManager.GetToolOrHeadWithID(id, ref tool, ref head) || holder_id > 0 && xilogManager.GetToolOrHeadWithHolderID(holder_id, ref tool, ref head))
                {
                    // A positive ID is looked up by tool or head ID; otherwise a positive holder
                    // number is looked up by holder ID. A found tool takes precedence over a head.
                    if (tool != null)
                    {
                        CreateToolIdObject(obj, tool);
                    }
                    else if (head != null)
                    {
                        CreateHeadIdObject(obj, head);
                    }
                }
                // The pending fixed ID is cleared once an attempt has been made, whether or not
                // anything matched.
                obj.HasToCreateFix = false;
            }
        }



        /// <summary>
        /// Only tool and tool-changer ID objects have anything to release. Stock and device IDs are
        /// left as they are.
        /// </summary>
        private void ReleaseIdObject(IdObject obj)
        {
            if (obj != null)
            {
                if (obj.IsTool || obj.IsToolOnToolChanger)
                {
                    ReleaseToolIdObject(obj);
                }
            }
        }



        /// <summary>
        /// Clears the offsets and rotations that an earlier build wrote into the node's
        /// configuration.
        /// </summary>
        private void ClearToolIdConfigurationFlags(IdObject obj)
        {
            obj.Node.Cfg.ClearOffset();
            obj.Node.Cfg.ClearNoRotOffset();
            obj.Node.Cfg.ClearAdditionalRotation();
            obj.Node.Cfg.Remove("INTERNALUSE_POF_POFS");
            obj.Node.Cfg.Remove("PARENT_OF_PARENT_DIR_AND_POS");
            obj.Node.Cfg.Remove("HIDE_DURING_CREATION");

        }


        /// <summary>
        /// Undoes a tool ID build. Holders, no-cut tools and tools are removed from the engine
        /// lists and disposed, so the update methods stop touching them; then the head goes.
        /// Finally the solids left in the holder, ID and no-cut nodes are deleted.
        /// </summary>
        private unsafe void ReleaseToolIdObject(IdObject obj)
        {
            IDisposable res;
            MCHTreeNode cp;
            Tool t;
            RuntimeObject ro;
            MCHTreeNode np;
            MCHTreeNode noc;
            RuntimeObject cr;
            if (0 < obj.ToolHolders.Count)
            {
                do
                {
                    cr = obj.ToolHolders[0];
                    RuntimeObjects.Remove(cr);
                    obj.ToolHolders.RemoveAt(0);
                    res = (cr);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                }
                while (0 < obj.ToolHolders.Count);
            }
            if (0 < obj.NoCutTools.Count)
            {
                do
                {
                    ro = obj.NoCutTools[0];
                    RuntimeObjects.Remove(ro);
                    obj.NoCutTools.RemoveAt(0);
                    res = (ro);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                }
                while (0 < obj.NoCutTools.Count);
            }
            if (0 < obj.Tools.Count)
            {
                do
                {
                    t = obj.Tools[0];
                    Tools.Remove(t);
                    obj.Tools.RemoveAt(0);
                    res = (t);
                    if (res != null)
                    {
                        res.Dispose();
                    }
                }
                while (0 < obj.Tools.Count);
            }
            RuntimeObject hd = obj.Head;
            if (hd != null)
            {
                RuntimeObjects.Remove(hd);
                res = (obj.Head);
                if (res != null)
                {
                    res.Dispose();
                }
                obj.Head = null;
            }
            cp = obj.HolderNode;
            if (cp != null)
            {
                // DeleteAssemblySolids is given each node's own assembly.
                cp.DeleteAssemblySolids(cp.Assembly);
            }
            np = obj.Node;
            if (np != null)
            {
                np.DeleteAssemblySolids(np.Assembly);
            }
            noc = obj.NoCutNode;
            if (noc != null)
            {
                noc.DeleteAssemblySolids(noc.Assembly);
            }
        }



        /// <summary>
        /// Returns 1 when no point is negative, 2 for negative X only, 3 for both negative, and 4
        /// for negative Y only. An empty shape gives 1.
        /// </summary>
        private int GetXilogShapeQuadrant(List<XilogPathEntity> shape)
        {
            bool down;
            XilogPathEntity ent;
            bool left = false;
            down = false;
            // Example: points (5, -2) and (3, 4) give 4. Adding (-1, 0) makes the result 3.
            List<XilogPathEntity>.Enumerator n = shape.GetEnumerator();
            if (n.MoveNext())
            {
                do
                {
                    ent = n.Current;
                    if (ent.X < 0)
                    {
                        left = true;
                    }
                    if (ent.Y < 0)
                    {
                        down =true;
                    }
                } while (n.MoveNext());
                if ((left))
                {
                    return down ? 3 : 2;
                }
                else if ((down))
                {
                    return 4;
                }
            }
            return 1;
        }



        /// <summary>
        /// Writes the workpiece sizes, offset, rotation and ID into the ID node's configuration and
        /// builds a new Stock from it. Every call adds one stock.
        /// </summary>
        private void CreateStockIdObject(IdObject obj, XilogWorkPiece piece)
        {
            obj.Node.Cfg.SetSizes(piece.Dx, piece.Dy, piece.Dz);
            // A workpiece with a shape is not given the plain offset here.
            if (piece.Shape == null)
            {
                obj.Node.Cfg.SetOffset(piece.Px, piece.Py, piece.Pz);
            }
            obj.Node.Cfg.SetAdditionalRotation(piece.Rx, piece.Ry, piece.Rz);
            obj.Node.Cfg.AddOrSetValue("ID", Convert.ToString(piece.ID));
            // The empty line gives the stock no reload address.
            Stock stock = AddStockFromNode("", obj.Node);
            // The new stock is moved at once to its holder.
            SwapStockIdObject(obj, piece.ID, piece.HolderID);
            if (piece.Shape != null)
            {
                CreateStockIdObjectFromShape(piece, stock);
            }
        }



        private unsafe void SwapStockIdObject(IdObject obj, int piece_id, int new_holder_id)
        {
            Stock st;
            MCHTreeNode n;
            List<Stock>.Enumerator n2;
            // A holder ID of 0 deletes the stock with that ID. A positive ID moves it to that
            // stock holder. Negative IDs change nothing.
            if (piece_id > 0)
            {
                if (new_holder_id > 0)
                {
                    if (StocksHolders.TryGetValue(new_holder_id,out n))
                    {
                        // Every stock with this ID is moved, not only the first. A holder ID that
                        // is not registered in StocksHolders changes nothing.
                        List<Stock>.Enumerator n3 = Stocks.GetEnumerator();
                        if (n3.MoveNext())
                        {
                            do
                            {
                                st = n3.Current;
                                if (st.ID == piece_id)
                                {
                                    _LtSessionPrim* ss = st.SessionSolid;
                                    if (ss != null)
                                    {
                                        Module1.LiViAssemblyRemoveSolid(ss);
                                        Module1.LiViAssemblyAddSolid((n.Assembly), st.SessionSolid);
                                    }
                                    st.Assembly = n.Assembly;
                                    // The holder node's parent must exist here.
                                    st.ParentAssembly = (n.Parent.Assembly);
                                }
                            } while (n3.MoveNext());
                        }
                    }
                }
                else if (new_holder_id == 0)
                {
                    n2 = Stocks.GetEnumerator();
                    if (n2.MoveNext())
                    {
                        do
                        {
                            st = n2.Current;
                            if (st.ID == piece_id)
                            {
                                Stocks.Remove(st);
                                {
                                    IDisposable res = (st);
                                    if (res != null)
                                    {
                                        res.Dispose();
                                    }
                                }
                                // The loop breaks right after Remove, because the list enumerator
                                // cannot continue once the list has been modified.
                                break;
                            }
                        } while (n2.MoveNext());
                    }
                }
            }
        }



        /// <summary>
        /// Overload that takes the swap record directly.
        /// </summary>
        private void SwapStockIdObject(IdObject obj, XilogWorkPieceSwap piece)
        {
            SwapStockIdObject(obj, piece.ID, piece.HolderID);
        }



        /// <summary>
        /// Reloads heads and tools from the file and resets every tool ID object, so the ID loop in
        /// UpdateIdObjects, which runs right after, can rebuild them.
        /// </summary>
        private void UpdateXilogToolsDatabase(string filename)
        {
            List<string> lst;
            if (xilogManager != null)
            {
                xilogManager.ClearHeadsAndTools();
                xilogManager.LoadToolsDatabase(filename);
                IdObject id;
                List<IdObject>.Enumerator n = IdObjects.GetEnumerator();
                if (n.MoveNext())
                {
                    do
                    {
                        id = n.Current;
                        if (id.IsTool || id.IsToolOnToolChanger)
                        {
                            // Every tool ID value is reset to 0, and fixed IDs are marked for
                            // creation again, so the tools are rebuilt from the new database.
                            id.memAddress.ActVal = 0;
                            id.HasToCreateFix = id.IsFix();
                        }
                    } while (n.MoveNext());
                }
                // The model buffer is rebuilt from the model names that the new database lists.
                stlBuffer.Clear();
                lst = new List<string>();
                xilogManager.GetListOfStlModels(lst);
                string name;
                List<string>.Enumerator n2 = lst.GetEnumerator();
                if (n2.MoveNext())
                {
                    do
                    {
                        name = n2.Current;
                        stlBuffer.Add(name);
                    } while (n2.MoveNext());
                }
                // The variables database is reloaded from the same file as the tools.
                xilogManager.LoadVariablesDatabase(filename);
            }
        }



        /// <summary>
        /// Same steps as the devices request in UpdateIdObjects, but without the LibraryLoaded
        /// check.
        /// </summary>
        private void UpdateXilogDevicesDatabase(string filename)
        {
            if (xilogManager != null)
            {
                xilogManager.ClearDevices();
                xilogManager.LoadDevicesDatabase(filename);
                CreateDevices();
            }
        }



        /// <summary>
        /// The file names its states area. Only that area's states are cleared before the file is
        /// loaded into it.
        /// </summary>
        private void UpdateXilogWorkpiecesDatabase(string filename)
        {
            int res;
            if (xilogManager != null)
            {
                res = xilogManager.GetWorkPieceStatesArea(filename);
                xilogManager.ClearWorkPiecesStates(res);
                xilogManager.LoadWorkPiecesStatesDatabase(res, filename);
            }
        }



        private unsafe void UpdateXilogVariablesDatabase(string filename)
        {
            MCHAxis ax;
            double var;
            if (xilogManager != null)
            {
                xilogManager.ClearVariables();
                xilogManager.LoadVariablesDatabase(filename);
                var = 0;
                List<MCHAxis>.Enumerator n = mchAxes.GetEnumerator();
                if (n.MoveNext())
                {
                    do
                    {
                        ax = n.Current;
                        if (ax.Axis != null && ax.IsFromVariable)
                        {
                            // Only variables whose value actually changed raise VariableChanged,
                            // so UpdateAxes moves the axes only then.
                            if (xilogManager.GetVariableValue(ax.VariableName, ref var) && var != ax.VariableValue)
                            {
                                ax.VariableValue = var;
                                ax.VariableChanged = true;
                            }
                        }
                    } while (n.MoveNext());
                }
            }
        }



        /// <summary>
        /// Replaces each variable in the subtree's configurations with the device's value for that
        /// name. The Find calls act as a cursor, and SetActualVariableValue writes at its position.
        /// </summary>
        private void ReplaceDevicesVariablesOfNode(MCHTreeNode node, XilogDevice device)
        {
            MCHTreeNode n;
            string name = "";
            if (node.Cfg.FindFirstVariableValue(ref name))
            {
                do
                {
                    node.Cfg.SetActualVariableValue(device.GetVariableValue(name));
                } while (node.Cfg.FindNextVariableValue(ref name));
            }
            List<MCHTreeNode>.Enumerator n2 = node.Nodes.GetEnumerator();
            if (n2.MoveNext())
            {
                do
                {
                    n = n2.Current;
                    ReplaceDevicesVariablesOfNode(n, device);
                } while (n2.MoveNext());
            }
        }



        /// <summary>
        /// Derives direction vectors from rotations and turns offsets by the added and fixed
        /// rotations for every node of the subtree. CreateDevices runs this after the solids are
        /// created.
        /// </summary>
        private void CalculateDevicesVectorsOfNode(MCHTreeNode node)
        {
            node.Cfg.CalculateVectorsFromRotations();
            node.Cfg.TurnOffsetsUsingAddAndFixRotations();
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n2;
                do
                {
                    n2 = n.Current;
                    CalculateDevicesVectorsOfNode(n2);
                }
                while (n.MoveNext());
            }
        }



        /// <summary>
        /// Copies each library solid under a device subtree into the machine tree. The holder
        /// itself, whose name is exactly root_name_len long, gets no solid.
        /// </summary>
        private unsafe void CreateDevicesOfNode(MCHTreeNode node, int root_name_len)
        {
            String s=null;
            String name;
            MCHTreeNode source;
            _prim* p;
            MCHTreeNode n;
            if (node.CompleteName.Length > root_name_len)
            {
                // The holder's name and one separator character are stripped to get the library
                // name. Example: with holder "M.H1" (length 4), "M.H1.Dev.Part" becomes
                // "Dev.Part".
                name = node.CompleteName.Remove(0, root_name_len + 1);
                source = libTree.GetNodeWithName(name);
                // A library node must exist under the stripped name, and its material is reused.
                node.Material = source.Material;
                // The stored library solid is copied, so the library keeps its own solid for the
                // next device.
                p = Module1.MwPrimitiveCopy(stlLibBuffer.Get(name), null);
                CreateModel = p;
                if (p != null)
                {
                    node.Cfg.RotateSolidUsingAddAndFixRotations(p);
                    FinishMachineModel(node);
                }
            }
            List<MCHTreeNode>.Enumerator n2 = node.Nodes.GetEnumerator();
            if (n2.MoveNext())
            {
                do
                {
                    n = n2.Current;
                    // ADD_ROT values are passed down so each child's copied solid is rotated like
                    // its parent's.
                    if (node.Cfg.TryGetValue("ADD_ROT_X",ref s))
                    {
                        // A parent's ADD_ROT values replace any the child already had.
                        n.Cfg.AddOrSetValue("ADD_ROT_X", s);
                    }
                    if (node.Cfg.TryGetValue("ADD_ROT_Y",ref s))
                    {
                        n.Cfg.AddOrSetValue("ADD_ROT_Y", s);
                    }
                    if (node.Cfg.TryGetValue("ADD_ROT_Z",ref s))
                    {
                        n.Cfg.AddOrSetValue("ADD_ROT_Z", s);
                    }
                    CreateDevicesOfNode(n, root_name_len);
                } while (n2.MoveNext());
            }
        }



        /// <summary>
        /// Copies BASE_ADDRESS and BASE_COLLISION from each node to its children and recurses. The
        /// holder's values therefore reach every descendant and replace any the descendants had.
        /// </summary>
        private void TransmitLibraryFlags(MCHTreeNode node)
        {
            string s = null;
            List<MCHTreeNode>.Enumerator n = node.Nodes.GetEnumerator();
            if (n.MoveNext())
            {
                MCHTreeNode n3;
                do
                {
                    n3 = n.Current;
                    if (node.Cfg.TryGetValue("BASE_ADDRESS",ref s))
                    {
                        n3.Cfg.AddOrSetValue("BASE_ADDRESS", s);
                    }
                    if (node.Cfg.TryGetValue("BASE_COLLISION",ref s))
                    {
                        n3.Cfg.AddOrSetValue("BASE_COLLISION", s);
                    }
                    TransmitLibraryFlags(n3);
                } while (n.MoveNext());
            }
        }



        /// <summary>
        /// For each device: the holder's old subtree and axes are removed, the library node is
        /// copied in, placed and has its variables resolved, then gets its geometry, its vectors
        /// and quoted offsets turned with it, its dummies, its solids moved, its commands and its
        /// axes, in that order. Only the first copied child is placed.
        /// </summary>
        private void CreateDevices()
        {
            XilogDevice dev;
            MCHTreeNode holder;
            MCHTreeNode source;
            MCHTreeNode n;
            holder = null;
            dev = xilogManager.GetFirstDevice();
            if (dev != null)
            {
                do
                {
                    // Devices whose holder ID is not registered are skipped.
                    if (DevicesHolders.TryGetValue(dev.HolderID, out holder))
                    {
                        // The axes of the old subtree leave mchAxes before its nodes are deleted.
                        RemoveLibraryCommands(holder);
                        holder.DeleteAllNodes();
                        source = libTree.GetNodeWithName(dev.ID);
                        if (source != null)
                        {
                            // After DeleteAllNodes, the holder's first child is the node added
                            // here.
                            mchTree.AddNodesToNode(holder, source);
                            if (0 < holder.Nodes.Count)
                            {
                                n = holder.Nodes[0];
                                // The device's database position and rotation go into its root's
                                // configuration before any geometry exists.
                                n.Cfg.SetOffset(dev.Px, dev.Py, dev.Pz);
                                n.Cfg.SetAdditionalRotation(dev.Rx, dev.Ry, dev.Rz);
                                ReplaceDevicesVariablesOfNode(n, dev);
                                CreateGraphicAssemblies(n);
                                // The base address and collision flags must reach the children
                                // before CreateLibraryCommands reads them.
                                TransmitLibraryFlags(holder);
                                // The holder's name length tells CreateDevicesOfNode how much of
                                // each complete name to strip.
                                CreateDevicesOfNode(n, holder.CompleteName.Length);
                                CalculateDevicesVectorsOfNode(n);
                                CheckUnassignedAxes(n);
                                DoAfterLoadCommands(n);
                                // Commands start from the holder, which CreateLibraryCommands
                                // itself skips, so only device nodes get axes.
                                CreateLibraryCommands(holder);
                                // Native axes are created last, once the solids exist.
                                CreateNodeAxes(n);
                            }
                        }
                    }
                    dev = xilogManager.GetNextDevice();
                } while (dev != null);
            }
        }



        /// <summary>
        /// Reports the serial check result held by BaseFunctions.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckLicense()
        {
            return BaseFunctions.SerialOk;
        }



        /// <summary>
        /// Returns the request code produced by BaseFunctions.
        /// </summary>
        public string ActivationRequestCode()
        {
            return BaseFunctions.REQUEST_KEY();
        }



        /// <summary>
        /// Example: "part_2.stl" with nr 3 and count 3 gives "part_3.stl". With nr 1 and count 1
        /// the name is returned unchanged.
        /// </summary>
        private string PrepareStockFileName(string name, int nr, int count)
        {
            String ext;
            int pre;
            if (nr == 1 && count == 1)
                return name;
            // GetExtension includes the dot, as in ".stl".
            ext = System.IO.Path.GetExtension(name);
            // The trim set is the ten digits plus the underscore, so every trailing digit and
            // underscore is removed. Example: "cut42.stl" with nr 2 and count 3 gives "cut_2.stl".
            char[] array = new char[11];
            pre = 0;
            array[pre] = '0';
            pre=pre+1;
            array[pre] = '1';
            pre=pre+1;
            array[pre] = '2';
            pre=pre+1;
            array[pre] = '3';
            pre=pre+1;
            array[pre] = '4';
            pre=pre+1;
            array[pre] = '5';
            pre=pre+1;
            array[pre] = '6';
            pre=pre+1;
            array[pre] = '7';
            pre=pre+1;
            array[pre] = '8';
            pre=pre+1;
            array[pre] = '9';
            pre=pre+1;
            array[pre] = '_';
            // Only the final extension is taken off the end of the name.
            name = name.Substring(0, name.Length - ext.Length).TrimEnd(array);
            return string.Format(name + "_{0}" + ext, nr);
        }



        /// <summary>
        /// The disposing flag is not consulted; teardown is the same either way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            DestroyEngine();
        }



        /// <summary>
        /// Standard dispose pattern. All teardown is done in DestroyEngine.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
