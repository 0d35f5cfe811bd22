/*
 * Holds one source-path mapping parsed from key=value text, where the default value means no
 * mapping.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace Debugger.Common.OutputAssemblies
{
    public readonly struct PathMap
    {
        public string Key { get; }
        public string Value { get; }

        public PathMap([NotNull] string key, [NotNull] string value)
        {
            Key = key;
            Value = value;
        }


        public static PathMap Empty => default;
        public bool IsEmpty => Key == null || Value == null;

        public override string ToString() => IsEmpty ? "Empty" : $"{{ Key = {Key}, Value = {Value} }}";


        public static PathMap TryParse([NotNull] string pathMap)
        {
            if (pathMap.IsNullOrWhitespace()) return Empty;

            // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c", and "=x" gives an
            // empty key. Text without '=' gives Empty.
            var index = pathMap.IndexOf('=');
            if (index == -1) return Empty;

            var key = pathMap.Substring(0, index);
            var value = pathMap.Substring(key.Length + 1);

            return new PathMap(key, value);
        }

        public KeyValuePair<string, string> ToKeyValuePair() => new KeyValuePair<string, string>(Key, Value);


        /// <summary>
        /// An instance method that ignores the instance and builds a new map from the pair.
        /// </summary>
        public PathMap From(KeyValuePair<string, string> pair) => new PathMap(pair.Key, pair.Value);
    }
}
