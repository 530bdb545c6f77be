/*
 * Wraps an UnsafeNativeCreatePhysicsEntityDesc and forwards to it: construction from a
 * PhysicsEntityDesc and allocator, reading and replacing the stored desc value through
 * physDescItem, and disposal either immediately or scheduled after a job.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using Unity.Jobs;

using GGECS;

namespace AldeTec
{
	/// <summary>
	/// Native unmanaged version of the descriptor, only for internal use.
	/// </summary>
	[NativeContainer]
	public struct NativeCreatePhysicsEntityDesc : IDisposable
	{
		internal UnsafeNativeCreatePhysicsEntityDesc desc;

		public bool isCreated => desc.isCreated;
		public UnsafeNativeCreatePhysicsEntityDesc unsafeDesc => desc;

		public NativeCreatePhysicsEntityDesc(PhysicsEntityDesc physDesc, Allocator allocator)
		{
			this.desc = new UnsafeNativeCreatePhysicsEntityDesc(physDesc, allocator);
		}
		/// <summary>
		/// Allocates nothing; the wrapper takes the given desc as is, so disposing this wrapper
		/// also disposes that desc.
		/// </summary>
		public NativeCreatePhysicsEntityDesc(UnsafeNativeCreatePhysicsEntityDesc desc)
		{
			this.desc = desc;
		}

		public PhysicsEntityDesc GetPhysicsEntityDesc()
		{
			return this.desc.physDescItem.GetValue();
		}
		public void SetPhysicsEntityDesc(PhysicsEntityDesc physDesc)
		{
			this.desc.physDescItem.SetValue(physDesc);
		}

		public void Dispose()
		{
			this.desc.Dispose();
		}
		public JobHandle Dispose(JobHandle handle)
		{
			// The returned handle completes after the wrapped desc's disposal, so later jobs can
			// depend on it.
			handle = this.desc.Dispose(handle);

			return handle;
		}
	}
}
