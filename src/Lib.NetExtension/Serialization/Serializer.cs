/*
 * Saves the public properties marked [Store] as child elements of an XML root named after the
 * object's type, and loads them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Lib.NetExtension.Serialization
{
	public class StoreAttribute : Attribute
	{
	}

	/// <summary>
	/// Сохранение свойств [Store] в XML-файле и загрузка из него
	/// </summary>
	public static class Serializer
	{
		public static void Store(object obj, string filePath)
		{
			// XElement formats each value with XmlConvert, so a bool is written as "false" or
			// "true".
			new XElement(obj.GetType().Name, GetStoredProperties(obj).Select(p => new XElement(p.Name, p.GetValue(obj)))).Save(filePath);
		}

		public static void Restore(object obj, string filePath)
		{
			// A malformed file such as "<Configuration>" makes this throw XmlException, which the
			// caller must handle.
			var root = XElement.Load(filePath);
			foreach (var property in GetStoredProperties(obj))
			{
				var element = root.Element(property.Name);
				// A missing element leaves the property unchanged. The text is converted with the
				// invariant culture, so "true" becomes a bool true.
				if (element != null)
					property.SetValue(obj, Convert.ChangeType(element.Value, property.PropertyType, CultureInfo.InvariantCulture));
			}
		}

		private static IEnumerable<PropertyInfo> GetStoredProperties(object obj)
		{
			return obj.GetType().GetProperties().Where(p => p.IsDefined(typeof(StoreAttribute)));
		}
	}
}
