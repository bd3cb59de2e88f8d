/*
 * Event data holding one GroovesharkSearchResponseItem, set once by the constructor and read-only
 * to handlers afterward.
 */
using System;
using GroovesharkApiCompact;

namespace GroovesharkMobile {
    public class SearchResponseItemClickedEventArgs : EventArgs {
        public GroovesharkSearchResponseItem SearchResponseItem { get; private set; }
        public SearchResponseItemClickedEventArgs(GroovesharkSearchResponseItem searchResponseItem) {
            SearchResponseItem = searchResponseItem;
        }
    }
}
