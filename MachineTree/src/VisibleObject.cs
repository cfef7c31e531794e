/*
 * Holds an assembly pointer and a memory address, both cleared when constructed; disposing
 * releases nothing, because Dispose(bool) has an empty body.
 */
using System;

public class VisibleObject : IDisposable
	{
	public unsafe void* Assembly;
	public XSimMem.MemoryAddress memAddress;

	// ------------- constructor -------------
	public unsafe VisibleObject()
		{
		memAddress.Clear();
		Assembly = null;
		}

	// ------------- Dispose -------------
	protected virtual void Dispose(bool disposing) 
		{ 
		}

	// ------------- Dispose -------------
	public void Dispose() 
		{
		Dispose(true);
		GC.SuppressFinalize(this);
		}
	}
