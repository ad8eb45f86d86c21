using System.Collections.Generic;
using Claunia.PropertyList;

namespace Belnetia.Pridavex.Common.Managers
{
    /// <summary>
    /// A property list file (XML, binary or ASCII, read by plist-cil): its top-level keys with their values as .NET
    /// objects (a dict is a Dictionary&lt;string, object&gt;, an array object[], an integer int or long, a real double,
    /// true/false bool, a string string, a date DateTime).
    /// </summary>
    public class PList : Dictionary<string, dynamic>
    {
        public void Load(string file)
        {
            Clear();
            foreach (var item in (Dictionary<string, object>)PropertyListParser.Parse(file).ToObject())
            {
                Add(item.Key, item.Value);
            }
        }
    }
}
