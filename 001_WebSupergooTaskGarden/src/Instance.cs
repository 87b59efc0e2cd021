using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security;

using WebSupergoo.TaskGarden.Core;

namespace WebSupergoo.TaskGarden
{
    /// <summary>
    /// Represents an instance of a type that has been loaded in its own AppDomain.
    /// </summary>
    /// <typeparam name="TInterface">An interface type containing methods from the type to be created.
    /// These methods will be the only ones accessible on the created object.</typeparam>
    public sealed class Instance<TInterface> : IDisposable where TInterface : class
	{
         /// <summary>
         /// Internal constructor.
         /// </summary>
         /// <param name="type">The type of object to be instantiated.</param>
         /// <param name="info">Additional instance information, such as: Security Context</param>
         /// <param name="template">Contains a DLL handle from which the new instance should be cloned</param>
		internal Instance(Type type, InstanceStartInfo info, Template template)
		{
            // Checked before any instance work starts. Expiry is compared with local time.
            if (Settings.License == null || Settings.License.Expiry < DateTime.Now)
            {
                throw new InvalidLicenseException();
            }

            // The class constraint also admits classes, but the transparent proxy is built from
            // typeof(TInterface), so this is enforced here.
            if (!typeof(TInterface).IsInterface)
            {
                throw new ArgumentException("TInterface must be an interface type.");
            }

            // Only records what to start. No caller exists until the first call or Start.
            _base = new InstanceBase(type, info, template);
		}

        /// <summary>
        /// Create a new instance of TTarget.
        /// </summary>
        /// <typeparam name="TTarget">A type that is derived from TInterface.</typeparam>
        /// <returns>An instance of TTarget that only exposes the methods defined on TInterface via the Target property</returns>
        public static Instance<TInterface> Create<TTarget>() where TTarget : TInterface, new()
		{
			return new Instance<TInterface>(typeof(TTarget), new InstanceStartInfo(), null);
		}

        /// <summary>
        /// Create a new instance of TTarget.
        /// </summary>
        /// <typeparam name="TTarget">A type that is derived from TInterface.</typeparam>
        /// <param name="info">Additional information on how to create the new instance.</param>
        /// <returns>An instance of TTarget that only exposes the methods defined on TInterface via the Target property</returns>
		public static Instance<TInterface> Create<TTarget>(InstanceStartInfo info) where TTarget : TInterface, new()
		{
			return new Instance<TInterface>(typeof(TTarget), info, null);
		}

        /// <summary>
        /// Create a new instance of TTarget.
        /// </summary>
        /// <typeparam name="TTarget">A type that is derived from TInterface.</typeparam>
        /// <param name="info">Additional information on how to create the new instance.</param>
        /// <returns>An instance of TTarget that only exposes the methods defined on TInterface via the Target property</returns>
		public static Instance<TInterface> Create<TTarget>(InstanceStartInfo info, Template template) where TTarget : TInterface, new()
		{
		    // Only this overload needs a template; the others pass null.
		    if (template == null)
		    {
                throw new ArgumentException("Template cannot be null.");
		    }

            return new Instance<TInterface>(typeof(TTarget), info, template);
		}

        /// <summary>
        /// Releases resources associated with this instance.
        /// </summary>
        public void Dispose()
        {
            // Either field may be null, for example before the first call, so Dispose is valid at
            // any point.
            if (_caller != null)
            {
                _caller.Dispose();
            }
            if (_base != null)
            {
                _base.Dispose();
            }
        }
        
        #region INTERNAL

        /// <summary>
        /// Returns true if the given instance is the same instance as this object.
        /// </summary>
        /// <param name="instance">The instance to compare to.</param>
        /// <returns>True if the given instance refers to the same instance as this one.</returns>
		internal bool ReferenceEquals(Instance<TInterface> instance)
		{
			// Identity only; this neither overrides nor affects Object.Equals.
			return Object.ReferenceEquals(this, instance);
		}

        #endregion

        /// <summary>
        /// Dispatches method calls offered by the transparent proxy through to the remote object.
        /// </summary>
        /// <param name="call">Method call message.</param>
        /// <returns>Standard IMessage containing results of the method call.</returns>
        [SecuritySafeCritical]
        private IMessage InvokeImpl(IMessage call)
        {
            IMethodCallMessage mcall = (IMethodCallMessage)call;

            try
            {
                // Read without the lock; Start checks again under the lock.
                if( !_started )
                {
                    Start();
                }

                // This same array goes back in the ReturnMessage below.
                object[] args = mcall.Args;
                object result = _caller.Call(mcall.MethodBase, args);

                // The proxy reads out and ref values back by the parameters' positions.
                return new ReturnMessage(result, args, args.Length, null, mcall);
            }
            catch(Exception exc)
            {
                // we have to return a message containing an exception, otherwise the
                // transparent proxy will throw an InvalidAccessException
                return new ReturnMessage( exc, mcall );
            }
        }

        /// <summary>
        /// Starts a new instance of the target object
        /// </summary>
        internal void Start()
        {
            // Concurrent first calls wait here, and only one creates the caller.
            lock (this)
            {
                if (_started)
                {
                    return;
                }

                // Only NewProcess starts a separate process; every other RunIn value runs in
                // process.
                if (_base.StartInfo.RunIn == RunIn.NewProcess)
                {
                    _caller = new RpcCaller(_base.Type, _base.StartInfo, _base.Template);
                }
                else
                {
                    _caller = new InProcCaller(_base.Type);
                }

                // _started is set only after a successful start, so a failed start is retried on
                // the next call.
                _caller.Start();
                _started = true;
            }
        }

        /// <summary>
        /// The target to invoke calls upon.
        /// </summary>
        /// <remarks>Method calls on this object will be carried out in a remote context</remarks>
		public TInterface Target
		{
            [SecuritySafeCritical]
            get
            {
                // The proxy is created on first access and reused after that.
                if (_proxy == null)
                {
                    _proxy = (TInterface)(new InstanceProxy(this).GetTransparentProxy());
                }

                return _proxy; 
            }
		}

        /// <summary>
        /// This is left here for legacy support.
        /// Access across-app-domain boundaries is always in-proc now
        /// </summary>
        public System.Nullable<int> Timeout
        {
            // Returns null before start and does not start the instance.
            get
            {
                return _caller == null ? null : _caller.Timeout;
            }

            set
            {
                // Starts the instance first, possibly launching a process, so the value goes to
                // the live caller.
                Start();
                _caller.Timeout = value;
            } 
        }

        /// <summary>
        /// RunIn is read only when Start runs, so changing it later does not switch the caller
        /// kind.
        /// </summary>
        public InstanceStartInfo StartInfo {get {return _base.StartInfo;} set {_base.StartInfo = value;}}

        #region MEMBER VARIABLES

        ICaller _caller;

        TInterface _proxy;

        bool _started;

        InstanceBase _base;

        #endregion

        #region PROXY

        /// <summary>
        /// Proxy class used to dispatch method calls.
        /// </summary>
        [SecurityCritical]
		private sealed class InstanceProxy : RealProxy
		{
            /// <summary>
            /// Every call made on the transparent proxy is routed to this instance's InvokeImpl.
            /// </summary>
            Instance<TInterface> _instance;

            /// <summary>
            /// Class constructor.
            /// </summary>
            /// <param name="instance">The instance to create a proxy for.</param>
            [SecurityCritical]
            public InstanceProxy(Instance<TInterface> instance) : base(typeof(TInterface))
			{
                _instance = instance;
			}

            /// <summary>
            /// IMessage implementation that calls InvokeImpl.
            /// </summary>
            [SecurityCritical]
			public override IMessage Invoke(IMessage call)
			{
                return _instance.InvokeImpl(call);
			}
		}

        #endregion

	}
}
