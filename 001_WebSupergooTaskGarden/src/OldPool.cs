/*
 * Keeps up to a set number of Instance objects built from one type, start info and template,
 * creating them lazily and then handing out existing ones in rotation. GetInstance creates a new
 * instance while fewer than the pool size exist; once full it advances a shared counter and picks
 * a slot by modulo. Recycle puts a fresh instance into the slot of a given one, so the slot count
 * never shrinks. If no template is supplied and instances run in a new process, the pool builds
 * its own template and disposes it with the pool. GetInstance and Recycle change the list only
 * under a lock on the pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden
{
	internal sealed class OldPool<TInterface> : IDisposable where TInterface : class
	{
		private List<Instance<TInterface>> _droplets;
		private int _nextIndex;
		private InstanceStartInfo _startInfo;
		private Type _type;
		private Template _template;
		private bool _ownsTemplate;
		private int _poolSize;

		/// <summary>
		/// _ownsTemplate marks a template created here, so Dispose releases only that one and
		/// leaves a caller's template alone.
		/// </summary>
		private OldPool(Type type, InstanceStartInfo info, Template template, int poolSize)
		{
			_type = type;
			_startInfo = info;
			_poolSize = poolSize;
			_template = template;
			if(_template == null && info.RunIn == RunIn.NewProcess)
			{
				_template = new Template();
				_ownsTemplate = true;
			}
			_droplets = new List<Instance<TInterface>>(poolSize);
		}
		public static OldPool<TInterface> Create<TTarget>(int poolSize)
			where TTarget: class, TInterface, new()
		{
			if(poolSize < 1)
				throw new ArgumentException("poolSize must be 1 or higher");
			return new OldPool<TInterface>(typeof(TTarget), new InstanceStartInfo(), null, poolSize);
		}
		public static OldPool<TInterface> Create<TTarget>(InstanceStartInfo info, int poolSize)
			where TTarget: class, TInterface, new()
		{
			if(poolSize < 1)
				throw new ArgumentException("poolSize must be 1 or higher");
			return new OldPool<TInterface>(typeof(TTarget), info, null, poolSize);
		}
		public static OldPool<TInterface> Create<TTarget>(InstanceStartInfo info, Template template, int poolSize)
			where TTarget: class, TInterface, new()
		{
			if(poolSize < 1)
				throw new ArgumentException("poolSize must be 1 or higher");
			return new OldPool<TInterface>(typeof(TTarget), info, template, poolSize);
		}
		/// <summary>
		/// The size can only grow; extra slots are filled lazily by later GetInstance calls.
		/// </summary>
		public void Expand(int poolSize)
		{
			if(poolSize < _poolSize)
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Tried to reduce pool size from {0} to {1} - this could have caused task corruption", poolSize, _poolSize));
			_poolSize = poolSize;
		}
		private Instance<TInterface> MakeDroplet()
		{
			return new Instance<TInterface>(_type, _startInfo, _template);
		}
		public Instance<TInterface> GetInstance()
		{
			Instance<TInterface> newInstance;
			int index;
			lock(this)
			{
				if(_droplets.Count < _poolSize)
				{
					newInstance = MakeDroplet();
					_droplets.Add(newInstance);
					return newInstance;
				}
				// With three instances and _nextIndex 0, successive calls give indices 1, 2, 3;
				// the third maps to slot 0 and resets the counter, so slots cycle 1, 2, 0, 1, 2,
				// 0.
				index = Interlocked.Increment(ref _nextIndex);
				newInstance = _droplets[index % _droplets.Count];
				if(index >= _droplets.Count)
					_nextIndex = 0;
			}
			return newInstance;
		}
		public void Recycle(Instance<TInterface> target)
		{
			lock(this)
			{
				// A null or unknown instance throws; otherwise the replacement takes the same
				// slot, keeping rotation positions unchanged.
				int index = target == null ? -1 : _droplets.FindIndex(target.ReferenceEquals);
				if(index == -1)
					throw new ArgumentException("Instance does not belong to this pool");
				_droplets[index] = new Instance<TInterface>(_type, _startInfo, _template);
			}
		}
		public bool Contains(Instance<TInterface> instance)
		{
			return instance != null && _droplets.FindIndex(instance.ReferenceEquals) != -1;
		}
		public int Size
		{
			get { return _poolSize; }
		}
		public void Dispose()
		{
			// Disposes every instance created so far, then the template only if this pool built
			// it.
			foreach(IDisposable instance in _droplets)
				instance.Dispose();
			if(_ownsTemplate && _template != null)
				_template.Dispose();
		}
	}
}
