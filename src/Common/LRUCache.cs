using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVo.Api.Common
{
  /// <summary>
  /// The most recently used item is kept at the front of orderedStore, and eviction takes from the
  /// back.
  /// </summary>
  public class LRUCache<T>
  {
    private Dictionary<string, wrLRUCacheItem<T>> store = new Dictionary<string, wrLRUCacheItem<T>>();
    private LinkedList<wrLRUCacheItem<T>> orderedStore = new LinkedList<wrLRUCacheItem<T>>();

    private int numItems = 0;
    private int maxItems;

    public LRUCache(int maxItems)
    {
      if (maxItems <= 0)
      {
        throw new ArgumentException("maxItems must be > 0", "maxItems");
      }

      this.maxItems = maxItems;
    }

    /// <summary>
    /// Gets item corresponding to given key from cache
    /// </summary>
    public T Get(string key)
    {
      // A missing key throws rather than returning default, so check Has first.
      if (!store.ContainsKey(key))
      {
        throw new KeyNotFoundException();
      }

      // remove
      var item = store[key];
      // LinkedList.Remove by value searches the list, so a read costs O(n).
      orderedStore.Remove(item);

      // reinsert at front
      orderedStore.AddFirst(item);

      return item.Value;
    }

    /// <summary>
    /// Adds or updates value corresponding to given key
    /// </summary>
    public void Set(string key, T value)
    {
      // already present? just overwrite
      if (this.Has(key))
      {
        // An overwrite counts as a use. numItems does not change.
        this.store[key].Value = value;
        orderedStore.Remove(this.store[key]);
        orderedStore.AddFirst(this.store[key]);
        return;
      }

      // full?
      if (numItems == maxItems)
      {
        // lose the oldest
        store.Remove(orderedStore.Last.Value.Key);
        orderedStore.RemoveLast();
        --numItems;
      }

      // insert at front
      var item = new wrLRUCacheItem<T>();
      item.Key = key;
      item.Value = value;
      store[key] = item;
      orderedStore.AddFirst(item);

      // increment
      ++numItems;
    }

    public bool Has(string key)
    {
      return store.ContainsKey(key);
    }
  }
}
