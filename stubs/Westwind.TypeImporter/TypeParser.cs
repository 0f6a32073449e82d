// Stand-in for Westwind.TypeImporter: reads a type's public properties and their XML doc comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Westwind.TypeImporter
{
    public class TypeParser
    {
        public bool ParseXmlDocumentation { get; set; } = true;
        public bool ParseDescriptionAttributes { get; set; }

        public DotnetObject ParseObject(Type type, bool includeInherited = true)
        {
            var flags = BindingFlags.Public | BindingFlags.Instance | (includeInherited ? 0 : BindingFlags.DeclaredOnly);
            var docs = ParseXmlDocumentation ? ReadXmlDocs(type.Assembly) : new Dictionary<string, string>();

            var obj = new DotnetObject { Name = type.Name, FullName = type.FullName };
            // Only public instance properties are collected here; Westwind.TypeImporter also reads
            // methods, fields and events.
            foreach (var prop in type.GetProperties(flags))
            {
                docs.TryGetValue("P:" + type.FullName + "." + prop.Name, out var help);
                if (ParseDescriptionAttributes && string.IsNullOrEmpty(help))
                    help = prop.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;
                obj.Properties.Add(new ObjectProperty
                {
                    Name = prop.Name,
                    Type = TypeName(prop.PropertyType),
                    HelpText = help ?? string.Empty
                });
            }
            return obj;
        }

        private static string TypeName(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool)) return "bool";
            if (type == typeof(string)) return "string";
            if (type == typeof(int)) return "int";
            if (type == typeof(long)) return "long";
            if (type == typeof(decimal)) return "decimal";
            if (type == typeof(double)) return "double";
            return type.Name;
        }

        private static Dictionary<string, string> ReadXmlDocs(Assembly assembly)
        {
            var docs = new Dictionary<string, string>();
            var file = Path.ChangeExtension(assembly.Location, ".xml");
            if (string.IsNullOrEmpty(assembly.Location) || !File.Exists(file))
                return docs;
            foreach (var member in XDocument.Load(file).Descendants("member"))
            {
                var summary = member.Element("summary")?.Value;
                if (summary != null)
                    docs[(string) member.Attribute("name")] = string.Join(" ",
                        summary.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries));
            }
            return docs;
        }
    }

    public class DotnetObject
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public List<ObjectProperty> Properties { get; set; } = new List<ObjectProperty>();
    }

    public class ObjectProperty
    {
        public string Name { get; set; }
        /// <summary>C# name of the type: bool, string, int, decimal, double, DateTime or the enum's name</summary>
        public string Type { get; set; }
        public string HelpText { get; set; }
    }
}
