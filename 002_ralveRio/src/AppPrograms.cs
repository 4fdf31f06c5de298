/*
 * Keeps a static map of installed apps, keyed by id and loaded from JSON, and reorders it to
 * follow a list of ids supplied by the user.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ralveRio
{
  public class AppItem
  {
    public string FolderName { get; set; }
    public string AppName { get; set; }
    public string AppImg { get; set; }
    public string AppHash { get; set; }
    public string AppDescription { get; set; }
    public string AutoOpen { get; set; }
  }

  internal class AppPrograms
  {
    public static Dictionary<string, AppItem> Items { get; set; } = new();

    public static void LoadJsonData(string json)
    {
      Items = JsonConvert.DeserializeObject<Dictionary<string, AppItem>>(json);
    }

    /// <summary>
    /// Builds a new dictionary in the requested order, skipping unknown and repeated ids, then
    /// appends the remaining apps in their old order. It returns false and leaves Items alone when
    /// the key order is unchanged. For example, current A,B,C with order C,X,C gives C,A,B and
    /// returns true.
    /// </summary>
    internal static bool ApplyOrder(IEnumerable<string> order)
    {
      var current = Items;
      var ordered = new Dictionary<string, AppItem>(current.Count, current.Comparer);
      foreach (var id in order)
      {
        if (current.TryGetValue(id, out var item))
        {
          ordered.TryAdd(id, item);
        }
      }
      foreach (var item in current)
      {
        ordered.TryAdd(item.Key, item.Value);
      }
      if (current.Keys.SequenceEqual(ordered.Keys))
      {
        return false;
      }
      Items = ordered;
      return true;
    }
  }
}
