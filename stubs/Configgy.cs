// Stand-in for the Configgy config menu library: in place of its menu, BuildAll applies the values
// saved in <guid>.cfg in the working directory, one "Path/Display name = value" a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Configgy
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ConfiggableAttribute : Attribute
    {
        public ConfiggableAttribute(string path, string displayName) { Key = path + "/" + displayName; }

        internal string Key { get; }
    }

    public class ConfigBuilder
    {
        private readonly string _guid;

        public ConfigBuilder(string guid, string menuDisplayName) { _guid = guid; }

        // Registers the calling assembly's static [Configgable] fields and applies the saved values.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildAll()
        {
            var saved = new Dictionary<string, string>();
            string file = _guid + ".cfg";
            if (File.Exists(file))
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] pair = line.Split('=', 2);
                    if (pair.Length == 2) saved[pair[0].Trim()] = pair[1].Trim();
                }

            foreach (Type type in Assembly.GetCallingAssembly().GetTypes())
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (field.GetCustomAttribute<ConfiggableAttribute>() is { } entry &&
                        saved.TryGetValue(entry.Key, out string value))
                        field.SetValue(null, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
        }
    }
}
