using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Common;

namespace MireBex.ViewModels
{
    /// <summary>Page state shared by every paged list. The view model owns a <see cref="Paging"/>
    /// instance, the view binds its page controls to it, and the list re-queries when Changed fires.</summary>
    public class Paging : BindableBase
    {
        /// <summary>Rows per page until another size is chosen; 50 ≈ one comfortable screenful.</summary>
        public const int DefaultPageSize = 50;

        /// <summary>
        /// Pages are 1-based, and the index stays within [1, PageCount].
        /// </summary>
        int _pageIndex = 1;
        int _pageSize = DefaultPageSize;
        int _totalCount;

        /// <summary>1-based; clamped to [1, PageCount] whenever it's set.</summary>
        public int PageIndex
        {
            get { return _pageIndex; }
            set { if (SetProperty(ref _pageIndex, Clamp(value))) Changed?.Invoke(); }
        }

        public int PageSize
        {
            // Changing the page size keeps the current top row on the shown page.
            get { return _pageSize; }
            set
            {
                // Sizes below 1 are raised to 1, which also keeps PageCount and Offset clear of
                // division by zero.
                value = Math.Max(1, value);
                if (value == _pageSize) return;
                var first = Offset;                       // keep the top row in view
                _pageSize = value;
                // Example: at page 3 of size 50, the offset is 100. Switching to size 20 gives
                // 100/20+1, which is page 6, and that page begins with row 100.
                _pageIndex = Clamp(first / value + 1);
                RaisePropertyChanged("PageSize");
                RaisePropertyChanged("PageCount");
                RaisePropertyChanged("PageIndex");
                Changed?.Invoke();
            }
        }

        public int TotalCount
        {
            get { return _totalCount; }
            private set { if (SetProperty(ref _totalCount, value)) RaisePropertyChanged("PageCount"); }
        }

        /// <summary>
        /// This is a ceiling division with a minimum of one page. For example, 101 rows at 50 per
        /// page make 3 pages, and 0 rows still make 1 page.
        /// </summary>
        public int PageCount => Math.Max(1, (_totalCount + _pageSize - 1) / _pageSize);
        public int Offset => (_pageIndex - 1) * _pageSize;

        public event Action Changed;

        int Clamp(int page) => Math.Min(Math.Max(1, page), PageCount);

        /// <summary>Back to the first page — call when the filter/search changes.</summary>
        public void Reset() { _pageIndex = 1; RaisePropertyChanged("PageIndex"); }

        public void SetTotal(int total)
        {
            TotalCount = Math.Max(0, total);
            // Only a PageIndex notification is raised here, with no Changed event, because the
            // caller is already about to load the page.
            var clamped = Clamp(_pageIndex);              // matching rows can shrink
            if (clamped != _pageIndex) { _pageIndex = clamped; RaisePropertyChanged("PageIndex"); }
        }

        /// <summary>Cuts one page out of an in-memory list and records its total.</summary>
        public List<T> Slice<T>(IList<T> all)
        {
            SetTotal(all.Count);
            return all.Skip(Offset).Take(_pageSize).ToList();
        }
    }
}
