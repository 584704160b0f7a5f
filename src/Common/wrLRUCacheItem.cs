namespace QuaneVo.Api.Common
{
    /// <summary>
    /// One entry of an LRUCache: its key and value.
    /// </summary>
    public class wrLRUCacheItem<T>
    {
        /// <summary>Key of the entry.</summary>
        public string Key { get; set; }

        /// <summary>Cached value.</summary>
        public T Value { get; set; }
    }
}
