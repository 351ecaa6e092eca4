/*
 * Bundles a type string, a value string and a list of elements into one record.
 */
using System.Collections.Generic;

namespace Ixnetix.Tools
{
    public class Event
    {
        public string Type { get; set; }
        public List<Element> Elements { get; set; }
        public string Value { get; set; }
    }
}
