/*
 * Runs one of four actions on a solid assembly, picked by a type parsed from text: STOCKS_TOUCH
 * adds the assembly's clashes with a stock solid to the write address, COLLISION_ENABLE parks or
 * restores collision groups according to the read address, and LOAD_MW and SAVE_MW move a stock to
 * or from FileName. StlBuffer keeps STL solids under upper-cased names in two index-aligned lists.
 * Each solid is wrapped in StlBufferSolid, whose Dispose destroys it, and the buffer disposes
 * every wrapper on Clear or Dispose.
 */
using System;

public enum SpecialFunctionType { NONE, STOCKS_TOUCH, COLLISION_ENABLE, LOAD_MW, SAVE_MW };
public class SpecialFunctionObject
	{
	public unsafe void* Assembly;
	public SpecialFunctionType Type;
	public bool NeedToWriteAddress;
	public XSimMem.MemoryAddress rAddress;
	public XSimMem.MemoryAddress wAddress;
	public int CollisionGroupMemory1;
	public int CollisionGroupMemory2;
	public string FileName;

	// ------------- constructor -------------
	public unsafe SpecialFunctionObject()
		{
		Assembly = null;

		rAddress.Clear();
		wAddress.Clear();
		NeedToWriteAddress = false;

		Type = SpecialFunctionType.NONE;
		CollisionGroupMemory1 = 0;
		CollisionGroupMemory2 = 0;
		FileName = "";
		}

	// ------------- set Type -------------
	public void SetType(string type)
		{
		// Matching is exact and case-sensitive, and any other string leaves Type as it was, so
		// NONE stays NONE.
		if (type == "STOCKS_TOUCH")		Type = SpecialFunctionType.STOCKS_TOUCH;
		else if	(type == "COLLISION_ENABLE")	Type = SpecialFunctionType.COLLISION_ENABLE;
		else if (type == "LOAD_MW")			Type = SpecialFunctionType.LOAD_MW;
		else if	(type == "SAVE_MW")				Type = SpecialFunctionType.SAVE_MW;
		}

	// ------------- PerformAction -------------
	public unsafe void PerformAction(Stock stock, void* viewport, void* session, Object view_lock)
		{
		switch (Type)
			{
			// A null stock counts no clash, as a stock without a solid does.
			case SpecialFunctionType.STOCKS_TOUCH:	PerformStocksTouch((stock != null) ? stock.SessionSolid : null);
													break;
			case SpecialFunctionType.COLLISION_ENABLE:
													PerformCollisionEnable();
													break;

			case SpecialFunctionType.LOAD_MW:		if (stock != null)
														{
														// A loaded stock that is hidden is made visible in
														// the viewport.
														stock.LoadFromMWFile(FileName, session, view_lock);
														if (!stock.Visible) stock.SetVisibility(viewport);
														}
													break;
			case SpecialFunctionType.SAVE_MW:		if (stock != null)
														stock.SaveToMWFile(FileName);
													break;
			}
		}

	// ------------- PerformStocksTouch -------------
	private unsafe void PerformStocksTouch(_LtSessionPrim* sprim)
		{
		_LtSessionPrim* solid;
		int clash_count = 0;

		// Each assembly solid that clashes with the stock solid counts once, so if 2 of 5 solids
		// clash, ActVal grows by 2; the count is added to the existing value rather than replacing
		// it.
		if (sprim != null)
			{
			solid = Module1.LiViAssemblyGetFirstSolid(Assembly);
			if (solid != null)
				do
					{
					if (Module1.LiViSolidPairClash(solid, sprim) != 0) clash_count++;
					solid = Module1.LiViSolidGetNextInAssembly(solid);
					} while (solid != null);
			}

		if (wAddress.Enabled) wAddress.ActVal += clash_count;
		}

	// ------------- PerformCollisionEnable -------------
	private	unsafe void PerformCollisionEnable()
		{
		_LtSessionPrim* solid = Module1.LiViAssemblyGetFirstSolid(Assembly);
		SessionPrimData* solid_data;

		if (solid != null)
			do
				{
				solid_data = Module1.GetSessionPrimData(solid);
				if (solid_data != null)
					if (solid_data->collidable == 0)
						{
						int val = this.rAddress.ActVal;

						// On 0 a solid's group pair is parked in this object and zeroed. One pair
						// is kept for all solids, so the last solid with nonzero groups sets what
						// every solid gets back on 1.
						if (val == 0)
							{
							if (solid_data->collGrp[0] != 0 || solid_data->collGrp[1] != 0)
								{
								this.CollisionGroupMemory1 = solid_data->collGrp[0];
								solid_data->collGrp[0] = 0;
								this.CollisionGroupMemory2 = solid_data->collGrp[1];
								solid_data->collGrp[1] = 0;
								}
							}
						else if (val == 1)
							{
							// An all-zero memory is taken as nothing parked, so solids keep their
							// current groups.
							if (this.CollisionGroupMemory1 != 0 || this.CollisionGroupMemory2 != 0)
								{
								solid_data->collGrp[0] = this.CollisionGroupMemory1;
								solid_data->collGrp[1] = this.CollisionGroupMemory2;
								}
							}
						}
				solid = Module1.LiViSolidGetNextInAssembly(solid);
				} while (solid != null);

		// Clearing the memory once every solid is restored makes further enables do nothing until
		// another disable has parked groups.
		if (this.rAddress.ActVal == 1)
			{
			this.CollisionGroupMemory1 = 0;
			this.CollisionGroupMemory2 = 0;
			}
		}
	}

public class StlBufferSolid : IDisposable
	{
	public unsafe _prim* Solid;

	// ------------- constructor -------------
	public unsafe StlBufferSolid(_prim* solid, bool centerToZero)
		{
		Solid = solid;

		if (centerToZero) CommonFunctions.TranslateSolidCenterToZero(solid);
		}

	// ------------- constructor -------------
	public unsafe StlBufferSolid(string filename, bool binary, bool centerToZero)
		{
		// A missing file leaves Solid null; otherwise the name is copied to an ANSI buffer for the
		// native open call and freed afterwards.
		if (System.IO.File.Exists(filename))
			{
			_iobuf* io_buffer;
			sbyte* filename_pointer = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filename);

			io_buffer = Module1.MwFileOpen(filename_pointer, 1);
			if (io_buffer != null)
				{
				Solid = Module1.LiMWUSolidCreateFromSTLFile(io_buffer, (binary) ? 1 : 0, 2, 0, 0.01, 1.0);
				Module1.MwFileClose(io_buffer);
			}
		System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)filename_pointer);

		if (centerToZero) CommonFunctions.TranslateSolidCenterToZero(Solid);
		}
	else
		Solid = null;
	}

	// ------------- DestroySolid -------------
	private unsafe void DestroySolid() 
		{
		if (Solid != null)
			{
			Module1.MwPrimitiveDestroy(Solid);
			Solid = null;
			}
		}

	// ------------- Dispose -------------
	protected virtual unsafe void Dispose(bool disposing) 
		{ 
		// Solid is destroyed only on an explicit Dispose, and DestroySolid nulls it, so a second
		// Dispose does nothing.
		if (disposing)
			{
			DestroySolid();
			}
		}

	// ------------- Dispose -------------
	public void Dispose() 
		{
		Dispose(true);
		GC.SuppressFinalize(this);
		}
	}

public class StlBuffer : IDisposable
	{
	private System.Collections.Generic.List<string> FileNames;
	private System.Collections.Generic.List<StlBufferSolid> Solids;

	// ------------- constructor -------------
	public StlBuffer()
		{
		FileNames = new System.Collections.Generic.List<string>();
		Solids = new System.Collections.Generic.List<StlBufferSolid>();
		}

	// ------------- ReleaseResources ----------------
	private void ReleaseResources()
		{
		this.Clear();

		IDisposable s;

		s = Solids as IDisposable;
		if (s != null) s.Dispose();

		s = FileNames as IDisposable;
		if (s != null) s.Dispose();
		}

	// ------------- Add -------------
	public unsafe void Add(string name, _prim* solid)
		{
		// Names are upper-cased before lookup, so "a.stl" and "A.STL" share one entry and the
		// first solid added wins; both lists grow together, keeping indexes aligned.
		if (FileNames.IndexOf(name.ToUpper()) == -1)
			{
			FileNames.Add(name.ToUpper());
			// The buffer takes ownership: this solid is destroyed when Clear runs, not by the
			// caller.
			Solids.Add(new StlBufferSolid(solid, false));
			}
		}

	// ------------- Add -------------
	public void Add(string name)
		{
		// Files are read as binary STL and not centered; a missing file adds no entry.
		if (System.IO.File.Exists(name) && (FileNames.IndexOf(name.ToUpper()) == -1))
			{
			FileNames.Add(name.ToUpper());
			Solids.Add(new StlBufferSolid(name, true, false));
			}
		}

	// ------------- Get -------------
	public unsafe _prim* Get(string name)
		{
		int index = FileNames.IndexOf(name.ToUpper());

		// An unknown name gives null.
		if ((index >= 0) && (Solids.Count > 0)) return Solids[index].Solid;
		else return null;
		}

	// ------------- Clear -------------
	public void Clear()
		{
		if (Solids.Count > 0)
			{
			StlBufferSolid s;

			// Each wrapper is taken from the front and disposed, destroying its solid, so any
			// pointer obtained through Get must not be used after Clear.
			do
				{
				s = Solids[0];
				Solids.Remove(s);
				if (s != null) s.Dispose();
				} while (Solids.Count > 0);
			}
		FileNames.Clear();
		}

	// ------------- Dispose -------------
	protected virtual void Dispose(bool disposing) 
		{ 
		if (disposing)	this.ReleaseResources();
		}

	// ------------- Dispose -------------
	public void Dispose() 
		{
		Dispose(true);
		GC.SuppressFinalize(this);
		}
	}
