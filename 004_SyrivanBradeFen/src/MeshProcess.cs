/*
 * Abstract disposable base whose derived classes implement NextAsync, a cancellable asynchronous
 * step returning a bool.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Syrivan.BradeFen
{
	public abstract class MeshProcess : IDisposable
	{
		public abstract void Dispose();
		public abstract Task<bool> NextAsync(CancellationToken cancellationToken = default(CancellationToken));
	}
}
