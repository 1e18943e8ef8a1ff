// Stand-in for SecureBlackbox's SBStringList unit (not served here): the list of file names
// that TElPGPWriter.SignFiles takes.
using System.Collections.Generic;

namespace SBStringList
{
    /// <summary>
    /// An ordered list of strings.
    /// </summary>
    public class TElStringList
    {
        private readonly List<string> r_items = new List<string>();

        public void Add(string value)
        {
            r_items.Add(value);
        }

        public void Clear()
        {
            r_items.Clear();
        }

        internal IList<string> Items
        {
            get { return r_items; }
        }
    }
}
