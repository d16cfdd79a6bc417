/*
 * Stores Item objects in memory under a key made of culture and path, plus the keys of folders
 * whose full child list has been recorded. Add stores single items, and AddListing must follow
 * once all children of a folder are added, because Enum gives null for a folder until then. Remove
 * drops stored items and listings that Helper.PathContains places under the given path, in every
 * culture. Every access locks on the items dictionary, which also guards listings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WcfServiceLibrary
{
	/// <summary>
	/// Items by culture and path. A folder's listing is answered only after a complete Enum recorded it.
	/// </summary>
	public class Cache
	{
		private Dictionary<string, Item> items = new Dictionary<string, Item>();
		private HashSet<string> listings = new HashSet<string>();

		private static string Key(string culture, string[] path)
		{
			// Joins culture and segments with newlines, e.g. "en" and ["a","b"] give "en\na\nb".
			return culture + "\n" + String.Join("\n", path);
		}

		private static bool IsUnder(string key, string[] path)
		{
			// Skip(1) drops the culture segment, so the match ignores culture. A null path matches
			// every key.
			return path == null || Helper.PathContains(key.Split('\n').Skip(1).ToArray(), path);
		}

		public Item Get(string culture, string[] path)
		{
			Item item = null;
			Helper.Lock(items, () => items.TryGetValue(Key(culture, path), out item));
			return item;
		}

		public void Add(string culture, string[] path, Item item)
		{
			Helper.Lock(items, () => items[Key(culture, path)] = item);
		}

		/// <summary>
		/// Records that every child of path has been added.
		/// </summary>
		public void AddListing(string culture, string[] path)
		{
			Helper.Lock(items, () => listings.Add(Key(culture, path)));
		}

		public Item[] Enum(string culture, string[] path)
		{
			Item[] result = null;
			var key = Key(culture, path);
			Helper.Lock(items, () =>
			{
				// A direct child's key is the folder key plus a newline and one segment with no
				// further newline. For "en\na" this takes "en\na\nb" but not "en\na\nb\nc".
				// Results are sorted by Item.Index.
				if (listings.Contains(key))
					result = items.Where(a => a.Key.StartsWith(key + "\n") && a.Key.IndexOf('\n', key.Length + 1) < 0)
						.Select(a => a.Value).OrderBy(a => a.Index).ToArray();
			});
			// null means no complete listing is recorded, which is different from an empty array
			// for a folder listed as empty.
			return result;
		}

		public void Remove(string[] path)
		{
			Helper.Lock(items, () =>
			{
				foreach (var key in items.Keys.Where(a => IsUnder(a, path)).ToList())
					items.Remove(key);
				listings.RemoveWhere(a => IsUnder(a, path));
			});
		}
	}
}
