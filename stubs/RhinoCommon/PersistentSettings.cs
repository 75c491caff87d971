// Stand-in for Rhino: a plug-in's settings. Rhino keeps them in a file between sessions; here they
// live as long as the host process, so a later session in the same process finds them.
using System.Collections.Generic;

namespace Rhino
{
    public sealed class PersistentSettings
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool TryGetInteger(string key, out int value) => TryGet(key, out value);

        public bool TryGetDouble(string key, out double value) => TryGet(key, out value);

        public void SetInteger(string key, int value) => _values[key] = value;

        public void SetDouble(string key, double value) => _values[key] = value;

        public void DeleteItem(string key) => _values.Remove(key);

        private bool TryGet<T>(string key, out T value)
        {
            var found = _values.TryGetValue(key, out var stored) && stored is T;
            value = found ? (T)stored : default;
            return found;
        }
    }
}
