/*
 * Status menu entry that extends MenuOption with progress values, an expanded flag and a
 * most-recent-first list of changes. PushRecentlyChanged inserts at the front and trims to
 * RecentlyChangedMax, and the RecentlyChanged getter returns a copy limited to the same cap; both
 * lock the list, so a push from another thread never overlaps a read.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using MVVM;

namespace WDMenu.Functions
{
    public class MenuStatus : MenuOption, IMenuStatus
    {
		private short _recentlyChangedMax;
		private List<IRecentlyChanged> _recentlyChanged;

        public MenuStatus(string text, IEnumerable<IMenuItem> children = null) : base(text, children)
        {
			_recentlyChanged = new List<IRecentlyChanged>();
			IsExpanded = true;
			// The default cap of 3 is set on the field, so no notification fires during
			// construction.
			_recentlyChangedMax = 3;
		}

		public short RecentlyChangedMax 
		{
			get { return _recentlyChangedMax; } 
			set 
			{
				// Clamped to 0..20, so 25 becomes 20 and -3 becomes 0. Lowering the cap keeps
				// stored items: the getter hides them and the next push trims them.
				_recentlyChangedMax = Math.Min(Math.Max((short)0, value), (short)20);
				DispatcherNotifyPropertyChanged(() => RecentlyChangedMax); 
				DispatcherNotifyPropertyChanged(() => RecentlyChanged); 
			}
		}
		public IEnumerable<IRecentlyChanged> RecentlyChanged 
		{ 
			get 
			{
				// Returns an array snapshot, so callers can enumerate it without holding the lock.
				lock(_recentlyChanged)
				return _recentlyChanged.Take(RecentlyChangedMax).ToArray();
			}
		}		
        public void PushRecentlyChanged(IRecentlyChanged item)
        {
			lock (_recentlyChanged)
			{
				// Items already present with the same CommandOpenParameter, compared as
				// case-insensitive strings in the current culture, are ignored instead of moved to
				// the top.
				if (_recentlyChanged.Any(x => StringComparer.CurrentCultureIgnoreCase.Equals(x.CommandOpenParameter, item.CommandOpenParameter))) return;
				
				_recentlyChanged.Insert(0, item);
				// With a cap of 3 and [A,B,C], pushing D gives [D,A,B,C], and then C is dropped.
				// With a cap of 0, the new item is dropped at once.
				while (_recentlyChanged.Count > RecentlyChangedMax) 
				{ 
					_recentlyChanged.RemoveAt(_recentlyChanged.Count - 1); 
				}
			}
			// Raised after the lock has been released.
			DispatcherNotifyPropertyChanged(() => RecentlyChanged);
        }
		
		private bool _isExpanded;
		public bool IsExpanded { get { return _isExpanded; } set { _isExpanded = value; NotifyPropertyChanged(() => IsExpanded); } }
		
		private long? _progress;
		public long? Progress { get { return _progress; } set { _progress = value; NotifyPropertyChanged(() => Progress); } }

		private long? _progressMax;
		public long? ProgressMax { get { return _progressMax; } set { _progressMax = value; NotifyPropertyChanged(() => ProgressMax); } }
	}
}
