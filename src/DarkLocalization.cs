using System;
using System.Collections.Generic;

namespace DarkLocalization
{
    /// <summary>
    /// Holds one text a key, shared by the whole process; placeholders in a text index the
    /// arguments given with the key.
    /// </summary>
    public class DarkLocalization
    {
        private static DarkLocalization _instance;

        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>();

        public static DarkLocalization Instance
        {
            get
            {
                return _instance ?? (_instance = new DarkLocalization());
            }
        }

        /// <summary>
        /// A line in square brackets names a key and the next line is its text. A key that already
        /// has a text keeps it, so data loaded on every call serves only as a fallback.
        /// </summary>
        public void LoadData(string[] data)
        {
            lock (_texts)
            {
                for (int i = 0; i + 1 < data.Length; i++)
                {
                    string line = data[i];
                    if (line.Length > 1 && line.StartsWith("[") && line.EndsWith("]"))
                    {
                        string key = line.Substring(1, line.Length - 2);
                        if (!_texts.ContainsKey(key))
                        {
                            _texts.Add(key, data[i + 1]);
                        }
                        i++;
                    }
                }
            }
        }

        public string this[string key, params object[] args]
        {
            get
            {
                lock (_texts)
                {
                    return String.Format(_texts[key], args);
                }
            }
        }
    }
}
