using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// Finds serialized types by name even when the other end has another version of their assembly.
	/// </summary>
	internal sealed class LooseBinder : SerializationBinder
	{
		public static BinaryFormatter NewBinaryFormatter()
		{
			var formatter = new BinaryFormatter();
			formatter.AssemblyFormat = FormatterAssemblyStyle.Simple;
			formatter.Binder = new LooseBinder();
			return formatter;
		}

		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type = Type.GetType(typeName + S._(", ") + assemblyName, false);
			if (type != null)
				return type;

			// Without the version, culture and key the newest assembly of that name is found.
			return Type.GetType(typeName + S._(", ") + new AssemblyName(assemblyName).Name, false);
		}
	}
}
