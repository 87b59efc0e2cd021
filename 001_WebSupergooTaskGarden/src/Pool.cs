using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security;
using System.Threading;
using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  Represents an evenly distributed pool of n instances of the implementation of T.
	///  </summary>
	/// <typeparam name="TInterface">An interface which the implementation exposes and which can be used as the client interface.</typeparam>
	public sealed class Pool<TInterface>: IDisposable where TInterface: class
	{
		private Statistics _stat = new Statistics();
		private int _nextSpare;
		private List<ManagedInstance> _instances;
		private int _poolSize;
		private TInterface _target;
		private Timer _idleTimer;
		private int? _timeout;
		private int _autoRetryCount;
		private bool _sequential;
		private long? _idleTimeLimit = 60000;
		private long? _recycleInterval;
		private InstanceBase _instanceBase;

		private Pool(Type type, InstanceStartInfo startInfo, Template template, int poolSize)
		{
			// A null Expiry compares false with DateTime.Now, so a license without an expiry
			// passes. Only an expiry that exists and is in the past fails.
			if(Settings.License == null || Settings.License.Expiry < DateTime.Now)
				throw new InvalidLicenseException();
			// Target is built as a RealProxy over TInterface, which needs an interface type here.
			if(!typeof(TInterface).IsInterface)
				throw new ArgumentException("TInterface must be an interface");
			_poolSize = poolSize;
			_instanceBase = new InstanceBase(type, startInfo, template);
			_instances = new List<ManagedInstance>(_poolSize);
			// IdleTimeLimit is still its default of 60000 here, so .Value cannot throw. The limit
			// is both the first due time and the period.
			_idleTimer = new Timer(IdleClean, null, IdleTimeLimit.Value, IdleTimeLimit.Value);
		}
		int /* index */ AddInstance()
		{
			// Slots are nulled, never removed, so Count only grows. AcquireInstance refills null
			// slots in place and calls this only when none are spare.
			if(_instances.Count == _poolSize)
				throw new CoreException("The pool size is fixed and cannot be changed once created");
			_instances.Add(MakeInstance());
			return _instances.Count - 1;
		}
		ManagedInstance MakeInstance()
		{
			Instance<TInterface> instance = new Instance<TInterface>(_instanceBase.Type, _instanceBase.StartInfo, _instanceBase.Template);
			// Timeout is copied when the instance is made. ActualInvoke copies it again on every
			// call, so later changes take effect.
			instance.Timeout = Timeout;
			return new ManagedInstance(instance);
		}
		/// <summary>
		///  Creates a new connection pool to Target.
		/// </summary>
		/// <typeparam name="TTarget">The concrete implementation of TInterface. This may be a sibling class or a derived class.</typeparam>
		/// <param name="poolSize">The number of instances to respond to this connection pool.</param>
		public static Pool<TInterface> Create<TTarget>(int poolSize)
			where TTarget: class, TInterface, new()
		{
			return new Pool<TInterface>(typeof(TTarget), new InstanceStartInfo(), null, poolSize);
		}
		/// <summary>
		///  Creates a new connection pool to Target with the specified startup options.
		/// </summary>
		/// <typeparam name="TTarget">The concrete implementation of TInterface. This may be a sibling class or a derived class.</typeparam>
		/// <param name="info">The startup options for the connection.</param>
		/// <param name="poolSize">The number of instances to respond to this connection pool.</param>
		public static Pool<TInterface> Create<TTarget>(InstanceStartInfo info, int poolSize)
			where TTarget: class, TInterface, new()
		{
			return new Pool<TInterface>(typeof(TTarget), info, null, poolSize);
		}
		/// <summary>
		///  Creates a new connection pool to Target with the specified startup and execution options.
		/// </summary>
		/// <typeparam name="TTarget">The concrete implementation of TInterface. This may be a sibling class or a derived class.</typeparam>
		/// <param name="info">The startup options for the connection.</param>
		/// <param name="template">Contains the execution sandbox options for this connection pool.</param>
		/// <param name="poolSize">The number of instances to respond to this connection pool.</param>
		public static Pool<TInterface> Create<TTarget>(InstanceStartInfo info, Template template, int poolSize)
			where TTarget: class, TInterface, new()
		{
			return new Pool<TInterface>(typeof(TTarget), info, template, poolSize);
		}
		/// <summary>
		///  Disposes of the connection pool. All instances that have been spawned will be expunged.
		/// </summary>
		public void Dispose()
		{
			int count;
			ManagedInstance instance;
			lock(this)
			{
				// Disposing an instance nulls its slot, so a repeated Dispose does not dispose any
				// instance twice.
				for(count = 0; count < _instances.Count; count++)
				{
					instance = _instances[count];
					if(instance != null)
						DisposeInstance(count, instance);
				}
			}
			if(_idleTimer != null)
				_idleTimer.Dispose();
		}
		internal int RecycleInstances(InstanceStateCondition where)
		{
			int count = 0;
			int index;
			ManagedInstance instance;
			switch(where)
			{
				case InstanceStateCondition.Idle:
					lock(this)
					{
						for(index = 0; index < _instances.Count; index++)
						{
							instance = _instances[index];
							if(instance != null && instance.Usage == 0)
							{
								RecycleInstance(index, instance);
								count++;
							}
						}
					}
					break;
				// Idle instances go now. Busy ones are flagged to go when their last call ends.
				// Both kinds are counted.
				case InstanceStateCondition.AllWhenBecomeIdle:
					lock(this)
					{
						for(index = 0; index < _instances.Count; index++)
						{
							instance = _instances[index];
							if(instance != null)
							{
								if(instance.Usage == 0)
									RecycleInstance(index, instance);
								else
									instance.RecycleOnCompletion = true;
								count++;
							}
						}
					}
					break;
				// This includes instances with calls still in progress.
				case InstanceStateCondition.All:
					lock(this)
					{
						for(index = 0; index < _instances.Count; index++)
						{
							instance = _instances[index];
							if(instance != null)
							{
								RecycleInstance(index, instance);
								count++;
							}
						}
					}
					break;
			}
			return count;
		}
		private void IdleClean(object state)
		{
			long time;
			int index;
			ManagedInstance droplet;
			lock(this)
			{
				time = GetTime();
				for(index = 0; index < _instances.Count; index++)
				{
					droplet = _instances[index];
					// The HasValue test lets a null limit turn the sweep off. GetValueOrDefault
					// alone would treat null as 0 and retire every idle instance.
					if(droplet != null && droplet.Usage == 0 && time - droplet.LastUsed > IdleTimeLimit.GetValueOrDefault() && IdleTimeLimit.HasValue)
					{
						_stat.IdleRetireCount++;
						RecycleInstance(index, droplet);
					}
				}
			}
		}
		void RecycleInstance(int index, ManagedInstance instance)
		{
			// Only recycles are counted. Pool.Dispose calls DisposeInstance directly and adds
			// nothing.
			_stat.TotalRecycleCount++;
			DisposeInstance(index, instance);
		}
		void DisposeInstance(int index, ManagedInstance instance)
		{
			_instances[index] = null;
			// The freed slot becomes the place where the next AcquireInstance starts its scan, so
			// it is refilled first.
			_nextSpare = index;
			instance.Dispose();
		}
		[SecurityCritical]
		IMessage ActualInvoke(IMessage msg)
		{
			IMethodCallMessage method = (IMethodCallMessage) msg;
			CollectiveException auto = null;
			ManagedInstance target;
			object[] args;
			int count;
			AttemptedIndex attempt = new AttemptedIndex(this);
			try{
				target = null;
				// An AutoRetryCount of 0 means one attempt; 2 means up to three.
				for(count = 0; count <= AutoRetryCount; count++)
				{
					// On a retry, AcquireInstance lets go of the instance flagged broken and
					// prefers a slot other than the previous one while that one is still busy.
					target = attempt.AcquireInstance();
					args = method.Args;
					object result;
					try{
						target.Target.Timeout = Timeout;
						if(!Sequential)
							result = method.MethodBase.Invoke(target.Target.Target, args);
						else
						lock(target)
							result = method.MethodBase.Invoke(target.Target.Target, args);
					} catch(Exception e){
						// Unwraps the reflection wrapper, so the caller and the collective
						// exception see the instance's own exception.
						if(e.InnerException != null && e is System.Reflection.TargetInvocationException)
							e = e.InnerException;
						attempt.FlagAsBrokenInstance();
						// The collective exception is created only while a retry remains. With
						// AutoRetryCount 0, the first exception is thrown on its own. Once auto
						// exists, every later exception, including the last, is added to it.
						if(auto == null && count < AutoRetryCount)
							auto = new CollectiveException();
						if(auto != null)
						{
							auto.Add(e);
							continue;
						}
						throw e;
					}
					// The proxy reads out and ref values back by the parameters' positions.
					return new ReturnMessage(result, args, args.Length, null, method);
				}
			}finally{
				// Gives back the use taken by AcquireInstance on every path, whether the call
				// returns or throws.
				attempt.Dispose();
			}
			// Reached only when every attempt has failed. auto then holds every exception caught.
			throw auto;
		}

		/// <summary>
		///  Gets the interface of the current connection pool.
		/// </summary>
		public TInterface Target
		{
			[SecuritySafeCritical]
			get
			{
				// The proxy is built lazily. Two threads racing here may each build one, but both
				// route calls to this pool.
				if(_target == null)
					_target = (TInterface) new Invoker(this).GetTransparentProxy();
				return _target;
			}
		}
		/// <summary>
		///  Gets or sets a boolean value indicating whether calls to instances should
		///  be non-reentrant.
		/// </summary>
		public bool Sequential
		{
			get { return _sequential; }
			set { _sequential = value; }
		}
		/// <summary>
		///  Gets or sets the interval between pool garbage collection sweeps in milliseconds.
		///  The pool checks that no instances are idle for longer than IdleTimeLimit, unless
		///  IdleTimeLimit is null.
		///  
		///  The default value is 60000 milliseconds (60 seconds).
		/// </summary>
		public long? IdleTimeLimit
		{
			get { return _idleTimeLimit; }
			set
			{
				// Outside DebugMode, values below 1000 ms are refused. Null is allowed and turns
				// the sweep off.
				if(!_instanceBase.StartInfo.DebugMode && (value < 1000 && value != null))
					throw new ArgumentOutOfRangeException("IdleTimeLimit");
				_idleTimeLimit = value;
				// Sweeps once under the new limit before the timer is replaced.
				IdleClean(null);
				_idleTimer.Dispose();
				if(_idleTimeLimit != null)
					_idleTimer = new Timer(IdleClean, null, _idleTimeLimit.Value, _idleTimeLimit.Value);
			}
		}
		/// <summary>
		///  Gets or sets the number of times a corrupt job will be auto-retried. If all retries fail,
		///  a collective exception containing all caught exceptions will be thrown.
		/// </summary>
		public int AutoRetryCount
		{
			get { return _autoRetryCount; }
			set
			{
				if(value < 0)
					throw new ArgumentOutOfRangeException("AutoRetryCount");
				_autoRetryCount = value;
			}
		}
		/// <summary>
		///  Gets or sets the time in milliseconds an instance may be in use before it is
		///  recycled when it next becomes idle.<br />
		///  
		///  Set to null to disable recycling by time.
		///  
		///  The default value is null.
		/// </summary>
		public long? RecycleInterval
		{
			get { return _recycleInterval; }
			set
			{
				if(!_instanceBase.StartInfo.DebugMode && (value < 1000 && value != null))
					throw new ArgumentOutOfRangeException("RecycleInterval");
				_recycleInterval = value;
			}
		}
		private static long GetTime()
		{
			long time = Stopwatch.GetTimestamp();
			// Converts ticks to milliseconds in two parts, so that ticks times 1000 cannot
			// overflow. For example, with a Frequency of 10,000,000 and 25,000,000 ticks: 2 * 1000
			// + 5,000,000 * 1000 / 10,000,000 = 2500 ms.
			return (time / Stopwatch.Frequency) * 1000 + (time % Stopwatch.Frequency) * 1000 / Stopwatch.Frequency;
		}
		private object MonitorObject
		{
			// Pool and AttemptedIndex must both lock on this same object.
			get { return this; }
		}
		/// <summary>
		///  Gets the number of managed object instances.
		///  This property is internal because Get->Use->Set property semantics cannot be
		///  used reliably with a Pool.Count.
		///  </summary>
		internal int Count
		{
			// Includes null slots. CountNonNull counts only live instances.
			get { return _instances.Count; }
		}
		/// <summary>
		///  Gets the number of managed object instances loaded.
		///  This property is internal because Get->Use->Set property semantics cannot be
		///  used reliably with a Pool.CountNonNull.
		///  </summary>
		internal int CountNonNull
		{
			get
			{
				int count = 0;
				for(int index = 0; index < _instances.Count; index++)
					if(_instances[index] != null) count++;
				return count;
			}
		}
		internal Statistics Stat
		{
			get { return _stat; }
		}
		internal RunIn Start_RunIn
		{
			get { return _instanceBase.StartInfo.RunIn; }
		}
		/// <summary>
		///  Gets or sets the number of milliseconds to wait for a response
		///  from an instance before abandoning the attempt and
		///  re-trying. The default value for Timeout is null, indicating
		///  that there is no timeout on MethodCalls to a Task Garden instance
		///  and calls can remain blocked for an indefinite amount of time.
		/// </summary>
		public int? Timeout
		{
			get { return _timeout; }
			set
			{
				_timeout = value;
			}
		}

		#region Nested types
		/// <summary>
		/// Tracks the one slot a single call holds, so that Usage on a slot is taken and given back
		/// exactly once.
		/// </summary>
		sealed class AttemptedIndex: IDisposable
		{
			private Pool<TInterface> _pool;
			private int _lastIndex;

			public AttemptedIndex(Pool<TInterface> pool)
			{
				_pool = pool;
				_lastIndex = -1;
			}
			public void Dispose()
			{
				// -1 means no slot is held.
				if(_lastIndex < 0)
					return;
				ManagedInstance lastInstance;
				lock(_pool.MonitorObject)
				{
					lastInstance = _pool._instances[_lastIndex];
					if(lastInstance != null)
					{
						lastInstance.LastUsed = GetTime();
						lastInstance.Usage--;
						if(lastInstance.Usage == 0)
						{
							long interval = lastInstance.LastUsed - lastInstance.FirstUsed;
							// The instance is recycled when it is flagged, or when it has been in
							// service longer than RecycleInterval counted from its creation. A
							// null interval turns off the time test.
							if(lastInstance.RecycleOnCompletion
								|| (interval > _pool.RecycleInterval.GetValueOrDefault() && _pool.RecycleInterval.HasValue))
								_pool.RecycleInstance(_lastIndex, lastInstance);
						}
					}
				}
				// Cleared so that a second Dispose does nothing.
				_lastIndex = -1;
			}
			public void FlagAsBrokenInstance()
			{
				if(_lastIndex < 0)
					return;
				ManagedInstance lastInstance;
				lock(_pool.MonitorObject)
				{
					lastInstance = _pool._instances[_lastIndex];
					if(lastInstance == null)
						_lastIndex = -1;
					else
						lastInstance.RecycleOnCompletion = true;
				}
			}
			public ManagedInstance AcquireInstance()
			{
				ManagedInstance lastInstance;
				int previousIndex = -1;
				lock(_pool.MonitorObject)
				{
					long time = GetTime();
					lastInstance = _lastIndex < 0 ? null : _pool._instances[_lastIndex];
					if(lastInstance != null)
					{
						lastInstance.LastUsed = time;
						// The held instance is kept unless it is flagged broken, or it has
						// outlived RecycleInterval while this call is its only user.
						if(!lastInstance.RecycleOnCompletion && (lastInstance.Usage != 1 ||
							time - lastInstance.FirstUsed <= _pool.RecycleInterval.GetValueOrDefault() ||
							!_pool.RecycleInterval.HasValue))
							return lastInstance;
						// Gives back this call's use. If others still use the instance, its slot
						// is remembered so that the scan prefers a different one.
						lastInstance.Usage--;
						if(lastInstance.Usage == 0)
						{
							_pool.RecycleInstance(_lastIndex, lastInstance);
							_lastIndex = -1;
						}else
							previousIndex = _lastIndex;
					}

					lastInstance = null;
					int firstSpareIndex = -1;
					int leastUsedIndex = -1;
					ManagedInstance leastUsedInstance = null;

					if(_pool.Count > 0)
					{
						// The scan starts where the last pick stopped and wraps to 0, which
						// spreads load across the slots.
						if(_pool._nextSpare >= _pool.Count) _pool._nextSpare = 0;
						_lastIndex = _pool._nextSpare;
						do
						{
							lastInstance = _pool._instances[_lastIndex];
							// An idle instance past its interval is recycled during the scan, and
							// its slot is then treated as spare.
							if(lastInstance != null && lastInstance.Usage == 0
								&& (lastInstance.LastUsed - lastInstance.FirstUsed) > _pool.RecycleInterval.GetValueOrDefault() && _pool.RecycleInterval.HasValue)
							{
								_pool.RecycleInstance(_lastIndex, lastInstance);
								lastInstance = null;
							}
							if(lastInstance == null)
							{
								if(firstSpareIndex < 0)
									firstSpareIndex = _lastIndex;
							}else{
								// The first idle instance found ends the scan and is used.
								if(lastInstance.Usage == 0)
									break;
								// The previous slot gives way to any other slot and never
								// displaces a chosen one. Lower usage wins unless the candidate is
								// flagged and the current choice is not. At equal or higher usage,
								// only an unflagged candidate replaces a flagged choice.
								if(leastUsedIndex < 0
									|| leastUsedIndex == previousIndex
									|| (_lastIndex != previousIndex
										&& ((lastInstance.Usage < leastUsedInstance.Usage) ? (!lastInstance.RecycleOnCompletion || leastUsedInstance.RecycleOnCompletion) : (!lastInstance.RecycleOnCompletion && leastUsedInstance.RecycleOnCompletion))))
								{
									leastUsedInstance = lastInstance;
									leastUsedIndex = _lastIndex;
								}
							}

							if(++_lastIndex >= _pool.Count) _lastIndex = 0;
						}while(_lastIndex != _pool._nextSpare);
					}

					if(lastInstance == null || lastInstance.Usage != 0)
					{
						// With no idle instance, a spare slot is used first. With no spare and
						// room left, -1 leads to a new slot. Only a full pool shares its
						// least-used instance. A pool size of 0 makes AddInstance throw on every
						// call.
						_lastIndex = (firstSpareIndex >= 0 || _pool.Count < _pool._poolSize)
							? firstSpareIndex : leastUsedIndex;
						if(_lastIndex < 0)
							_lastIndex = _pool.AddInstance();
						else
						{
							if(_lastIndex == firstSpareIndex)
								_pool._instances[_lastIndex] = _pool.MakeInstance();
							else
								_lastIndex = leastUsedIndex;
						}
						lastInstance = _pool._instances[_lastIndex];
					}
					_pool._nextSpare = _lastIndex + 1;
					if(_pool._nextSpare >= _pool.Count) _pool._nextSpare = 0;

					lastInstance.LastUsed = _lastIndex == leastUsedIndex ? GetTime() : lastInstance.FirstUsed;
					lastInstance.Usage++;
				}
				return lastInstance;
			}
		}
		/// <summary>
		/// Bookkeeping for one Instance: creation time, last use, calls in progress and the recycle
		/// flag. The pool reads and writes these only under its lock.
		/// </summary>
		sealed class ManagedInstance: IDisposable
		{
			public readonly long FirstUsed;
			private int _usage;
			public readonly Instance<TInterface> Target;
			public long LastUsed;
			public bool RecycleOnCompletion;
			
			public ManagedInstance(Instance<TInterface> instance)
			{
				// Taken as the start of the RecycleInterval period.
				FirstUsed = GetTime();
				Target = instance;
			}

			public void Dispose()
			{
				Target.Dispose();
			}
			public int Usage
			{
				get { return _usage; }
				set { _usage = value; }
			}
		}
		[SecurityCritical]
		sealed class Invoker: RealProxy
		{
			Pool<TInterface> _pool;

			[SecurityCritical]
			public Invoker(Pool<TInterface> pool): base(typeof(TInterface))
			{
				_pool = pool;
			}
			[SecurityCritical]
			public override IMessage Invoke(IMessage msg)
			{
				// Every call made on Target arrives here as a message and runs on an instance the
				// pool chooses.
				return _pool.ActualInvoke(msg);
			}
		}
		/// <summary>
		/// Contains statistics about instance lifetime and recycling.
		/// </summary>
		internal sealed class Statistics
		{
			/// <summary>
			/// The total number of instances that were removed by idle clean.
			/// </summary>
			public int IdleRetireCount = 0;
			/// <summary>
			/// The total number of instances that were removed, including by
			/// idle clean and recycle events.
			/// </summary>
			public int TotalRecycleCount = 0;
		}
		#endregion
	}
}
