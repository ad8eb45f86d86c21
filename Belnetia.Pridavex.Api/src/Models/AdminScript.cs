/*
 * Plain data shapes for admin script listings: a flat script record, a tree node with id, parent
 * and text, and two wrappers that each pair a Total count with a Data list.
 */
using System.Collections.Generic;

namespace Belnetia.Pridavex.Api.Models
{
    public class AdminScript
    {
        public int SearchTypeId { get; set; }
        public string SearchType { get; set; }
        public string ItemName { get; set; }
        public int Id { get; set; }
        public string FullPath { get; set; }
        public string DisplayPath { get; set; }
    }
    public class AdminScriptTree
    {
        public string id { get; set; }
        public string parent { get; set; }
        public string text { get; set; }
    }

    public class AdminScriptTreeCollection
    {
        public int Total { get; set; }
        public IList<AdminScriptTree> Data { get; set; }
    }

    public class AdminScriptCollection
    {
        public int Total { get; set; }
        public IList<AdminScript> Data { get; set; }
    }
}
