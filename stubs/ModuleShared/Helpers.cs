// Stand-in for AMP's SDK (ModuleShared): wildcards, EventArgs<T> and the extension methods.
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public static class Wildcard
    {
        // "*" matches any run of characters, "?" one character; anchored unless partialMatch.
        public static Regex ToRegex(string pattern, bool partialMatch = false, RegexOptions options = RegexOptions.None)
        {
            var body = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
            return new Regex(partialMatch ? body : $"^{body}$", options);
        }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }

    public static class Extensions
    {
        public static bool Match(this string input, string pattern, out Match match) => input.Match(new Regex(pattern), out match);

        public static bool Match(this string input, Regex regex, out Match match)
        {
            match = regex.Match(input);
            return match.Success;
        }

        public static string RegexReplace(this string input, string pattern, string replacement, RegexOptions options = RegexOptions.None)
            => Regex.Replace(input, pattern, replacement, options);

        public static T CoerceInto<T>(this string input) => (T)ValueText.Parse(input, typeof(T))!;

        public static void UnwrapTask(this Task task) => task.GetAwaiter().GetResult();

        public static T UnwrapTask<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        public static V? ValueOrDefault<K, V>(this IDictionary<K, V> dictionary, K key)
            => dictionary.TryGetValue(key, out var value) ? value : default;

        // Adds the pairs whose keys are not there yet.
        public static void AddRange<K, V>(this IDictionary<K, V> dictionary, IEnumerable<KeyValuePair<K, V>> pairs)
        {
            foreach (var pair in pairs)
                dictionary.TryAdd(pair.Key, pair.Value);
        }

        // Adds or replaces every pair.
        public static void UpdateRange<K, V>(this IDictionary<K, V> dictionary, IEnumerable<KeyValuePair<K, V>> pairs)
        {
            foreach (var pair in pairs)
                dictionary[pair.Key] = pair.Value;
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}
