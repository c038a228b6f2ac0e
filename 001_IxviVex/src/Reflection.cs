/*
 * Reads, writes or invokes fields, properties, methods and non-public constructors by name through
 * Type.InvokeMember, returning the result as object. Every lookup ignores case and searches public
 * and non-public instance members. The plain variants start at the instance's runtime type. The
 * Base variants start at that type's direct base type while still acting on the same instance,
 * which reaches private members declared in the base class that a lookup on the derived type would
 * not find. A name that matches nothing makes InvokeMember throw a MissingMemberException subtype
 * rather than return null.
 */
using System;
using System.Reflection;

namespace IxviVex
{
	public class Reflection
	{
		/// <summary>
		/// Only non-public instance constructors whose parameter types match argumentTypes are
		/// considered, so a class with only a public matching constructor gives null here rather
		/// than an instance.
		/// </summary>
		public static object invokeConstructor(Type objectType, Type[] argumentTypes, object[] argumentValues)
		{
			ConstructorInfo constructorInfo = objectType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, argumentTypes, null);
			if (constructorInfo != null)
			{
				return constructorInfo.Invoke(argumentValues);
			}
			return null;
		}

		public static object getBaseMember(object instance, string MemberName)
		{
			// The instance's runtime type must have a base type; the field is read with no
			// arguments, hence the empty array.
			return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.IgnoreCase | BindingFlags.GetField | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, new object[0]);
		}

		public static object getBaseProperty(object instance, string MemberName)
		{
			return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.IgnoreCase | BindingFlags.GetProperty | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, new object[0]);
		}

		public static object getMember(object instance, string MemberName)
		{
			return instance.GetType().InvokeMember(MemberName, BindingFlags.IgnoreCase | BindingFlags.GetField | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, new object[0]);
		}

		public static object getProperty(object instance, string PropertyName)
		{
			return instance.GetType().InvokeMember(PropertyName, BindingFlags.IgnoreCase | BindingFlags.GetProperty | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, new object[0]);
		}

		/// <summary>
		/// Arguments select the overload by their runtime types, so passing {1, "a"} targets a
		/// method taking (int, string).
		/// </summary>
		public static object invokeBaseMethod(object instance, string MemberName, object[] arguments)
		{
			return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.IgnoreCase | BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, arguments);
		}

		public static object invokeMethod(object instance, string MemberName, object[] arguments)
		{
			return instance.GetType().InvokeMember(MemberName, BindingFlags.IgnoreCase | BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, arguments);
		}

		public static object setMember(object instance, string MemberName, object value)
		{
			// The value travels as the single-element argument array that SetField requires.
			return instance.GetType().InvokeMember(MemberName, BindingFlags.IgnoreCase | BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, new object[]
			{
				value
			});
		}

		public static object setBaseMember(object instance, string MemberName, object value)
		{
			return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.IgnoreCase | BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, new object[]
			{
				value
			});
		}

		public static object setProperty(object instance, string PropertyName, object value)
		{
			// Setting goes through the property setter, so any side effects in that setter run,
			// unlike setMember which writes the field directly.
			return instance.GetType().InvokeMember(PropertyName, BindingFlags.IgnoreCase | BindingFlags.SetProperty | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, new object[]
			{
				value
			});
		}

		public static object setBaseProperty(object instance, string MemberName, object value)
		{
			return instance.GetType().BaseType.InvokeMember(MemberName, BindingFlags.IgnoreCase | BindingFlags.SetProperty | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance, null, instance, new object[]
			{
				value
			});
		}
	}
}
