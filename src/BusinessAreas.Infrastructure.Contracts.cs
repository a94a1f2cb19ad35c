using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Encore.BusinessAreas.Infrastructure.Contracts
{
	/// <summary>
	/// Names the class, and its assembly, that implements an interface.
	/// </summary>
	public class TypeDefinition
	{
		public string AssemblyName { get; set; }
		public string ClassName { get; set; }
		public Type Interface { get; set; }
	}

	/// <summary>
	/// Creates the registered class of an interface, loaded by name at run time.
	/// </summary>
	public abstract class BAFactoryBase
	{
		protected abstract IEnumerable<TypeDefinition> RegisterSupportedTypes();

		public T GetObject<T>()
		{
			return GetObjectWithParameters<T>();
		}

		/// <summary>
		/// Constructs the class registered for T with the constructor that takes these arguments.
		/// </summary>
		protected T GetObjectWithParameters<T>(params object[] parameters)
		{
			TypeDefinition definition = RegisterSupportedTypes().First(d => d.Interface == typeof(T));
			Type type = Assembly.Load(definition.AssemblyName).GetType(definition.ClassName, true);
			return (T)Activator.CreateInstance(type, parameters);
		}
	}
}
