/*
 * Base for layer-3 caches; supplies a shared lock object, a logger bound to the layer-2 contact,
 * and the layer reference, and requires a CleanUp implementation.
 */
using System;
using System.Threading;

namespace Distropine.Layer3
{
	public abstract class Cache
	{
		protected ReaderWriterLockSlim locker;
		protected MyLogger log;
		protected Layer layer3;

		public abstract void CleanUp();

		public Cache(Layer layer3)
		{
			if (layer3 == null) throw new ArgumentNullException();
			this.layer3 = layer3;
			this.locker = new ReaderWriterLockSlim();
			this.log = new MyLogger(3, layer3.layer2.myContact, this.GetType());
		}
	}
}
