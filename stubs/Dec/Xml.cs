// Stand-in for the Dec library's XML content reading, just the forms that mod content uses. Not the library.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dec
{
    public static partial class Database
    {
        /// <summary>
        /// Reads decs from XML and registers them: under the root, one element per dec, named by its type,
        /// with a decName attribute. Each child element sets the public field of its name: text for a
        /// string, number or bool, a dec's name for a dec, one element per key dec for a dictionary keyed
        /// by dec, and child elements for the fields of a struct.
        /// </summary>
        public static void AddXml(string xml, string source)
        {
            foreach (var el in XDocument.Parse(xml).Root!.Elements())
            {
                var type = DecType(el.Name.LocalName) ?? throw new InvalidDataException($"{source}: no dec type {el.Name.LocalName}");
                var dec = (Dec)Activator.CreateInstance(type)!;
                dec.DecName = (string)el.Attribute("decName");
                foreach (var field in el.Elements()) Set(dec, field, source);
                Register(dec);
            }
        }

        static Type DecType(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; } })
            .FirstOrDefault(t => t.Name == name && typeof(Dec).IsAssignableFrom(t));

        static void Set(object target, XElement el, string source)
        {
            var field = target.GetType().GetField(el.Name.LocalName, BindingFlags.Public | BindingFlags.Instance)
                        ?? throw new InvalidDataException($"{source}: {target.GetType().Name} has no field {el.Name.LocalName}");
            field.SetValue(target, Value(field.FieldType, el, field.GetValue(target), source));
        }

        static object Value(Type type, XElement el, object current, string source)
        {
            string text = el.Value.Trim();
            if (typeof(Dec).IsAssignableFrom(type))
                return Get(type, text) ?? throw new InvalidDataException($"{source}: no {type.Name} named {text}");
            if (type == typeof(string)) return text;
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (current is IDictionary dict)
            {
                var args = type.GetGenericArguments();
                foreach (var entry in el.Elements())
                    dict[Value(args[0], new XElement("key", entry.Name.LocalName), null, source)] = Value(args[1], entry, null, source);
                return dict;
            }
            // A struct (boxed, so its fields can be set) or a class: its fields as child elements.
            var value = current ?? Activator.CreateInstance(type)!;
            foreach (var field in el.Elements()) Set(value, field, source);
            return value;
        }
    }
}
