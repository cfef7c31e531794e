using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace XSimGph
{
    public partial class MWEngine
    {
        /// <summary>
        /// Builds a database tool on its ID node through the same paths as the TOOL and runtime
        /// object nodes: the tool on the node, its holder on the holder node and its no-cut part
        /// on the no-cut node. The record's offset and rotation go into the node's configuration,
        /// where ClearToolIdConfigurationFlags removes them before the next build.
        /// </summary>
        private unsafe void CreateToolIdObject(IdObject obj, XilogTool tool)
        {
            RuntimeObject ro;
            ClearToolIdConfigurationFlags(obj);
            obj.Node.Cfg.SetOffset(tool.Px, tool.Py, tool.Pz);
            obj.Node.Cfg.SetAdditionalRotation(tool.Rx, tool.Ry, tool.Rz);
            Tool t = AddToolFromNode("", obj.Node);
            t.Type = tool.Type;
            t.Radius = tool.Diameter * 0.5;
            t.Length = tool.Length;
            // UpdateTools builds the tool from an STL model in its assembly first, then from the
            // profile, and only then from the sizes.
            if (tool.Shape != null)
            {
                t.Profile = CreateXilogProfile(tool.Shape, 0, 0);
            }
            AddIdObjectModel(obj.Node, tool.Stl);
            obj.Tools.Add(t);
            ro = AddIdObjectPart(obj.HolderNode, tool.HolderDiameter, tool.HolderDiameter, tool.HolderLength, true, tool.HolderStl);
            if (ro != null)
            {
                obj.ToolHolders.Add(ro);
            }
            // Without a no-cut node the part is left out: in the tool's own assembly the tool
            // would take its solid as its own.
            if (obj.NoCutNode != null)
            {
                ro = AddIdObjectPart(obj.NoCutNode, tool.NoCutDiameter, tool.NoCutDiameter, tool.NoCutLength, true, tool.NoCutStl);
                if (ro != null)
                {
                    obj.NoCutTools.Add(ro);
                }
            }
        }



        private void CreateHeadIdObject(IdObject obj, XilogHead head)
        {
            ClearToolIdConfigurationFlags(obj);
            obj.Node.Cfg.SetOffset(head.Px, head.Py, head.Pz);
            obj.Node.Cfg.SetAdditionalRotation(head.Rx, head.Ry, head.Rz);
            obj.Head = AddIdObjectPart(obj.Node, head.Dx, head.Dy, head.Dz, false, head.Stl);
        }



        /// <summary>
        /// A copy of the STL buffer's model goes into the node's assembly, as a machine model
        /// does; an unknown or empty name adds nothing.
        /// </summary>
        private unsafe void AddIdObjectModel(MCHTreeNode node, string stl)
        {
            _prim* p = stlBuffer.Get(stl);
            if (p != null)
            {
                CreateModel = Module1.MwPrimitiveCopy(p, null);
                if (!FinishMachineModel(node))
                {
                    Module1.MwPrimitiveDestroy(CreateModel);
                }
            }
        }



        /// <summary>
        /// A part is its STL model, or else a runtime object of the node sized as a cylinder
        /// (diameter dx, length dz) or a box, centred in X and Y as the CYL and BOX keys make it.
        /// Returns the runtime object, or null when there is none.
        /// </summary>
        private RuntimeObject AddIdObjectPart(MCHTreeNode node, double dx, double dy, double dz, bool cylinder, string stl)
        {
            RuntimeObject res;
            if (stl != "")
            {
                AddIdObjectModel(node, stl);
                return null;
            }
            if (dx <= 0 || dz <= 0)
            {
                return null;
            }
            res = AddRuntimeObjectFromNode(node);
            res.IsCylinder = cylinder;
            res.Cx = res.Cy = true;
            res.Dx = dx;
            res.Dy = dy;
            res.Dz = dz;
            return res;
        }



        /// <summary>
        /// A closed profile through the shape's points, moved by sx, sy; null for an empty shape.
        /// </summary>
        private unsafe void* CreateXilogProfile(List<XilogPathEntity> shape, double sx, double sy)
        {
            void* res = null;
            double* p = stackalloc double[2];
            foreach (XilogPathEntity ent in shape)
            {
                p[0] = ent.X + sx;
                p[1] = ent.Y + sy;
                if (res == null)
                {
                    res = Module1.LiProfileCreate(p);
                }
                else
                {
                    Module1.LiProfileAddLine(res, p, 0);
                }
            }
            if (res != null)
            {
                Module1.LiProfileClose(res, 0);
            }
            return res;
        }



        /// <summary>
        /// The stock's solid is the piece's outline extruded by its Dz, and the outline's origin is
        /// the stock's reference point at the piece's offset. The quadrant of the outline tells on
        /// which sides the stock lies from there, as RIGHT_REF_X and TOP_REF_Y say for a box: the
        /// outline is moved into the box (0..Dx, 0..Dy) and the far ends are made the reference.
        /// Example: an outline from (-100,0) to (0,50) with Dx 100 and PX 500 lies from 400 to 500.
        /// </summary>
        private unsafe void CreateStockIdObjectFromShape(XilogWorkPiece piece, Stock stock)
        {
            int q = GetXilogShapeQuadrant(piece.Shape);
            stock.RuntimeSizes.X.NegPrefix = (q == 2 || q == 3);
            stock.RuntimeSizes.Y.NegPrefix = (q == 3 || q == 4);
            double sx = stock.RuntimeSizes.X.NegPrefix ? stock.Dx : 0;
            double sy = stock.RuntimeSizes.Y.NegPrefix ? stock.Dy : 0;
            stock.Ox = Convert.ToDouble(piece.Px, NumberFormatInfo.InvariantInfo);
            stock.Oy = Convert.ToDouble(piece.Py, NumberFormatInfo.InvariantInfo);
            stock.Oz = Convert.ToDouble(piece.Pz, NumberFormatInfo.InvariantInfo);
            void* profile = CreateXilogProfile(piece.Shape, sx, sy);
            if (profile != null)
            {
                // Origin, X direction, extrusion direction and the unused vector.
                double* v = stackalloc double[12] { 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0 };
                _prim* p = Module1.LiPrimitiveCreateExtrudedSolid(profile, v, v + 3, v + 6, v + 9, stock.Dz, 0);
                Module1.LiProfileDestroy(profile);
                Monitor.Enter(ViewLock);
                try
                {
                    if (stock.RestoreFromMW(Session, p))
                    {
                        stock.UpdatePosition();
                    }
                }
                finally
                {
                    Monitor.Exit(ViewLock);
                }
            }
        }



        /// <summary>
        /// Each stock with the split's ID keeps the first part of its solid; every other part
        /// becomes a new stock like it, numbered with the split's new IDs in order.
        /// </summary>
        private unsafe void SplitStockIdObject(IdObject obj, XilogWorkPieceSplit split)
        {
            int cnt = Stocks.Count;
            for (int n = 0; n < cnt; n++)
            {
                Stock st = Stocks[n];
                _LtSessionPrim* ss = st.SessionSolid;
                if (st.ID == split.ID && ss != null)
                {
                    uint parts = Module1.LiViSolidGetNumParts(ss);
                    if (parts > 1)
                    {
                        _LtSessionPrim** s = (_LtSessionPrim**)Module1.MwAllocate(parts * (uint)sizeof(_LtSessionPrim*));
                        Module1.LiViSolidSplit(ss, s);
                        for (uint i = 1; i < parts; i++)
                        {
                            _prim* p = Module1.LiPrimitiveSolidExtract(s[i]);
                            Module1.LiSessionRemovePrim(s[i]);
                            Stock st2 = new Stock(ViewLock);
                            Stocks.Add(st2);
                            st2.CopyPropsFrom(st);
                            if (i <= split.NewIDs.Length)
                            {
                                st2.ID = split.NewIDs[i - 1];
                            }
                            st2.CreateFromPrim(Viewport, Session, p, ss);
                        }
                        Module1.LiViSolidUnsplit(ss);
                        Module1.MwDeallocate(s);
                    }
                }
            }
        }
    }
}
