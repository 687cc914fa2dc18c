// Stand-in for AMP's SDK (ModuleShared): setting stores, setting nodes and the .kvp config serializer.
using System.Globalization;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;

namespace ModuleShared
{
    public class SettingModifiedEventArgs : EventArgs
    {
        public SettingModifiedEventArgs(string nodeName, object? value)
        {
            NodeName = nodeName;
            Value = value;
        }

        public string NodeName { get; }
        public object? Value { get; }
    }

    public abstract class SettingStore
    {
        public event EventHandler<SettingModifiedEventArgs>? SettingModified;

        // The first namespace segment of a store's type: its node prefix and .kvp file name.
        internal static string Prefix(Type type) => (type.Namespace ?? type.Name).Split('.')[0];

        // Sets the member named by a node such as "FileManagerPlugin.Security.HoneypotSFTPLogins" and raises SettingModified.
        public bool SetValue(string nodeName, string value)
        {
            var parts = nodeName.Split('.');
            if (parts.Length != 3 || parts[0] != Prefix(GetType()))
                return false;

            var section = Member.Find(GetType(), parts[1]);
            var sectionObj = section?.Get(this);
            var setting = sectionObj == null ? null : Member.Find(sectionObj.GetType(), parts[2]);
            if (setting == null)
                return false;

            var converted = ValueText.Parse(value, setting.Type);
            setting.Set(sectionObj!, converted);
            SettingModified?.Invoke(this, new SettingModifiedEventArgs(nodeName, converted));
            return true;
        }
    }

    // A public instance field or property, read and written alike.
    internal sealed class Member
    {
        private readonly FieldInfo? fieldInfo;
        private readonly PropertyInfo? propertyInfo;

        private Member(FieldInfo? fieldInfo, PropertyInfo? propertyInfo)
        {
            this.fieldInfo = fieldInfo;
            this.propertyInfo = propertyInfo;
        }

        public string Name => fieldInfo?.Name ?? propertyInfo!.Name;
        public Type Type => fieldInfo?.FieldType ?? propertyInfo!.PropertyType;
        public object? Get(object target) => fieldInfo != null ? fieldInfo.GetValue(target) : propertyInfo!.GetValue(target);

        public void Set(object target, object? value)
        {
            if (fieldInfo != null)
                fieldInfo.SetValue(target, value);
            else
                propertyInfo!.SetValue(target, value);
        }

        public static IEnumerable<Member> All(Type type) =>
            type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => new Member(f, null))
                .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).Select(p => new Member(null, p)));

        public static Member? Find(Type type, string name) => All(type).FirstOrDefault(m => m.Name == name);
    }

    // Setting values as text: plain for strings, numbers, enums and addresses; JSON for lists, dictionaries and objects.
    public static class ValueText
    {
        private static bool IsPlain(Type t) => t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(decimal)
            || t == typeof(Guid) || typeof(IPAddress).IsAssignableFrom(t) || t == typeof(DateTime) || t == typeof(TimeSpan);

        public static object? Parse(string text, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t != type && string.IsNullOrEmpty(text))
                return null;
            if (t == typeof(string))
                return text;
            if (t.IsEnum)
                return Enum.Parse(t, text, true);
            if (t == typeof(IPAddress))
                return IPAddress.Parse(text);
            if (t == typeof(Guid))
                return Guid.Parse(text);
            if (t == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (IsPlain(t))
                return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject(text, t);
        }

        public static string Format(object? value) => value switch
        {
            null => "",
            string s => s,
            IFormattable f when IsPlain(value.GetType()) => f.ToString(null, CultureInfo.InvariantCulture),
            _ when IsPlain(value.GetType()) => value.ToString() ?? "",
            _ => JsonConvert.SerializeObject(value, Formatting.None)
        };
    }

    public interface IConfigSerializer
    {
        T Load<T>(string fileName, T? seedIntoObj = null) where T : SettingStore, new();
        void Save(SettingStore store);
    }

    // Reads and writes "<Section>.<Member>=value" lines in "<first namespace segment>.kvp".
    public class ConfigSerializer : IConfigSerializer
    {
        private readonly string directory;
        private readonly Dictionary<SettingStore, string> paths = new();

        public ConfigSerializer(string directory)
        {
            this.directory = directory;
        }

        private string PathFor(Type type, string fileName) =>
            Path.Combine(directory, string.IsNullOrEmpty(fileName) ? SettingStore.Prefix(type) + ".kvp" : fileName);

        public T Load<T>(string fileName, T? seedIntoObj = null) where T : SettingStore, new()
        {
            var store = seedIntoObj ?? new T();
            var path = PathFor(typeof(T), fileName);
            lock (paths)
            {
                paths[store] = path;
            }

            if (!File.Exists(path))
                return store;

            foreach (var line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                int dot = line.IndexOf('.');
                if (line.StartsWith('#') || eq < 0 || dot < 0 || dot > eq)
                    continue;

                var section = Member.Find(typeof(T), line[..dot]);
                var sectionObj = section?.Get(store);
                var setting = sectionObj == null ? null : Member.Find(sectionObj.GetType(), line[(dot + 1)..eq]);
                setting?.Set(sectionObj!, ValueText.Parse(line[(eq + 1)..], setting.Type));
            }
            return store;
        }

        public void Save(SettingStore store)
        {
            string? path;
            lock (paths)
            {
                if (!paths.TryGetValue(store, out path))
                    path = PathFor(store.GetType(), "");
            }

            var lines = new List<string>();
            foreach (var section in Member.All(store.GetType()))
            {
                var sectionObj = section.Get(store);
                if (sectionObj == null)
                    continue;
                foreach (var setting in Member.All(sectionObj.GetType()))
                    lines.Add($"{section.Name}.{setting.Name}={ValueText.Format(setting.Get(sectionObj))}");
            }
            File.WriteAllLines(path, lines);
        }
    }
}
