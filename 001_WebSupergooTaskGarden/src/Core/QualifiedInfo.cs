using System;
using System.Linq;
using System.Reflection;

namespace WebSupergoo.TaskGarden.Core
{
	/// <summary>
	/// Names types and methods as text, so that they can be sent to a worker process and found there.
	/// </summary>
	internal static class QualifiedInfo
	{
		const char kSeparator = '\n';

		public static string Serialize(Type type)
		{
			return type.AssemblyQualifiedName;
		}

		/// <summary>
		/// The declaring type, the name and each parameter type, so that overloads stay apart.
		/// </summary>
		public static string Serialize(MethodBase method)
		{
			return string.Join(kSeparator.ToString(),
				new[] { Serialize(method.DeclaringType), method.Name }
				.Concat(Utils.GetParameterTypes(method).Select(Serialize)));
		}

		public static Type DeserializedType(string name)
		{
			return Type.GetType(name, false);
		}

		public static MethodInfo DeserializeMethodInfo(string name)
		{
			string[] parts = name.Split(kSeparator);
			Type[] parameterTypes = parts.Skip(2).Select(DeserializedType).ToArray();
			return DeserializedType(parts[0]).GetMethod(parts[1],
				BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance,
				null, parameterTypes, null);
		}
	}
}
