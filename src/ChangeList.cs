/*
 * Keeps a bounded log of path changes that clients poll by change number. Add numbers and appends
 * each change, trims old or excess entries, invalidates cached paths and signals a named system
 * event. GetChanges walks backwards to return a number range under a path. Every list access goes
 * through Helper.Lock on the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace WcfServiceLibrary
{
    public class ChangesPause
    {
        public long ChangeNumber;
        public long Counter;
    }

    public class ChangeList
    {
        private LinkedList<Change> changes = new LinkedList<Change>();
        /// <summary>
        /// Trimming runs only in Add: entries leave the front while the count exceeds MaxCount or
        /// the oldest InsertTime is more than MaxAge ticks old.
        /// </summary>
        public int MaxCount = 10000;
        public long MaxAge = TimeSpan.FromMinutes(5).Ticks;
        /// <summary>
        /// Last assigned number; the first change gets 1 and numbers keep rising after trimming, so
        /// the list is ascending by number.
        /// </summary>
        private long number = 0;

        public Cache Cache { get; set; }

        /// <summary>
        /// Changes count
        /// </summary>
		public int Count { get { return changes.Count; } }

        /// <summary>
        /// Last change id
        /// </summary>
		public long Number { get { return number; } }

        /// <summary>
        /// Add change
        /// </summary>
        public void Add(Change item)
        {
            Helper.Lock(changes, () =>
            {
                // Numbering inside the lock keeps numbers in the same order as the list.
                item.Number = ++number;
                changes.AddLast(item);
                var now = DateTime.Now.Ticks;
                while (changes.Count > 0 && (changes.Count > MaxCount || now - changes.First.Value.InsertTime > MaxAge))
                    changes.RemoveFirst();
            });
            if (Cache != null)
            {
                // A catch-all change passes null to the cache; others remove the changed path and
                // its parent.
                if (item.ChangeType == ChangeType.UnknownAll)
                    Cache.Remove(null);
                else
                {
                    Cache.Remove(item.Path);
                    Cache.Remove(Helper.PathParent(item.Path));
                }
            }
            FireEvent();
        }

        /// <summary>
        /// Fire ZpsChange event
        /// </summary>
        private void FireEvent()
        {
            try
            {
                // The handle is opened once and kept in a static field; any failure resets it, so
                // the next change tries to open it again.
                if (zpsEvent == null)
                    zpsEvent = EventWaitHandle.OpenExisting("{077E2B3B-3570-443B-A7AD-9D24D87402BA}");
                zpsEvent.Set();
            }
            catch
            {
                zpsEvent = null;
            }
        }
        private static EventWaitHandle zpsEvent = null;

        /// <summary>
        /// Add change
        /// </summary>
        public void Add(string[] path, ItemType itemType, ChangeType changeType, DateTime? dateTime = null)
        {
            Add(new Change()
            {
                Path = path,
                ChangeType = changeType,
                ItemType = itemType,
                ChangeTime = (dateTime ?? DateTime.Now).Ticks,
                InsertTime = DateTime.Now.Ticks
            });
        }

        /// <summary>
        /// Remove changes on path and subpath
        /// </summary>
        public void Remove(string[] path)
        {
            Helper.Lock(changes, () =>
            {
                var a = changes.First;
                while (a != null)
                {
                    if (Helper.PathContains(a.Value.Path, path))
                    {
                        // Step past the node before removing it so the walk continues.
                        var r = a; a = a.Next;
                        changes.Remove(r);
                    }
                    else
                        a = a.Next;
                }
            });
        }

        /// <summary>
        /// Get changes from specified id
        /// </summary>
		public Change[] GetChanges(string[] path, long firstNumber, long lastNumber = long.MaxValue, ItemType filter = ItemType.All)
		{
			Change[] result = new Change[] { };
            if (changes.Count > 0)
			    Helper.Lock(changes, () =>
			    {
				    List<Change> list = new List<Change>();
				    var a = changes.Last;
				    while (a != null)
				    {
					    // Numbers rise toward the end, so the walk from the newest stops at the
					    // first number below firstNumber; both bounds are inclusive. With numbers
					    // 5 to 9, first 7 and last 8, it skips 9, takes 8 and 7 and stops at 6.
					    if (a.Value.Number < firstNumber)
						    break;
					    if (a.Value.Number > lastNumber)
					    {
						    a = a.Previous;
						    continue;
					    }
					    // A catch-all change is reported to every caller, ignoring the filter, as
					    // an Unknown change on the requested path.
					    if (a.Value.ChangeType == ChangeType.UnknownAll)
						    list.Add(new Change()
						    {
							    ChangeTime = a.Value.ChangeTime,
							    ChangeType = ChangeType.Unknown,
							    InsertTime = a.Value.InsertTime,
							    ItemType = a.Value.ItemType,
							    Number = a.Value.Number,
							    Path = path
						    });
					    else if (Helper.PathContains(a.Value.Path, path) && (a.Value.ItemType & filter) > 0)
						    list.Add(a.Value);
					    a = a.Previous;
				    }
				    // The backward walk collected newest first, so reversing gives ascending
				    // numbers.
				    list.Reverse();
				    result = list.ToArray();
			    });
			return result;
		}
    }
}
