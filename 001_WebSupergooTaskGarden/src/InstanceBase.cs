using System;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  What an Instance or a Pool is made from: the target type, how to start it and the Template
	///  to start it from.
	/// </summary>
	internal sealed class InstanceBase: IDisposable
	{
		private readonly Type _type;
		private InstanceStartInfo _startInfo;
		private Template _template;

		public InstanceBase(Type type, InstanceStartInfo startInfo, Template template)
		{
			_type = type;
			_startInfo = startInfo;
			_template = template;
		}
		public Type Type
		{
			get { return _type; }
		}
		public InstanceStartInfo StartInfo
		{
			get { return _startInfo; }
			set { _startInfo = value; }
		}
		public Template Template
		{
			get { return _template; }
		}
		/// <summary>
		///  Lets go of the Template without disposing of it: it is the caller's, and a Pool hands
		///  the same one to all its instances.
		/// </summary>
		public void Dispose()
		{
			_template = null;
		}
	}
}
