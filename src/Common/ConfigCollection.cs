/*
 * Keeps configuration objects keyed by their identity, with an optional parent collection. Lookups
 * fall back to the parent, and enumeration does too when IterateOverParents is set. Add registers
 * a handler so that an object whose identity changes is re-keyed here, and Remove detaches that
 * handler. Add, Remove and Clear all report to the ListUpdate hook, which subclasses may override.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVo.Api.Common
{
  public class WrNonUniqueIdException : System.ApplicationException
  {
    public WrNonUniqueIdException(string msg)
      : base(msg)
    {
    }
  }

  public abstract class ConfigCollection<T> : IEnumerable<T>
       where T : ConfigObj
  {
    private static Logger logger = Log.GetLogger("Lanvalin Logger");

    protected PageInfo pageInfo { get { return PageInfoCache.GetPageInfo(logInfo: true); } }

    protected ConfigCollection<T> ParentCollection { get; set; }
    protected Dictionary<string, T> ObjectDictionay = new Dictionary<string, T>();

    public ConfigCollection(bool includeParent)
    {
      IterateOverParents = includeParent;
    }

    public void SetParentCollection(ConfigCollection<T> collection)
    {
      ParentCollection = collection;
    }

    public bool IterateOverParents { get; set; }
    public bool IsStatic { get; set; }

    protected List<T> ObjectList
    {
      get
      {
        return ObjectDictionay.Values.ToList();
      }
    }
    public virtual void Clear()
    {
      ObjectDictionay.Clear();
      ListUpdate(CollectionAction.Clear, null);
    }

    /// <summary>
    /// Returns default for a null or empty id. Otherwise the local entry wins, then the parent
    /// chain is searched recursively, and the result is null when neither has the id.
    /// </summary>
    public T GetObjectById(string id, bool checkParent = true)
    {
      if (string.IsNullOrEmpty(id))
        return default(T);

      if (ObjectDictionay.ContainsKey(id))
      {
        return ObjectDictionay[id];
      }

      if (checkParent && ParentCollection != null)
      {
        return ParentCollection.GetObjectById(id);
      }

      return null;
    }

    public virtual T Add(T obj)
    {
      var id = obj.ObjectIdentity;

      if (string.IsNullOrEmpty(id))
      {
        throw new System.Exception($"{typeof(T).Name} does not have an id specified");
      }
      // Only local keys are checked, so an id that exists just in the parent can still be added
      // and then shadows the parent entry.
      if (ObjectDictionay.ContainsKey(id))
      {
        throw new WrNonUniqueIdException($"ObjectIdentity '{id}' already exists in the {typeof(T).Name} collection");
      }

      ObjectDictionay.Add(id, obj);
      obj.IdentityChangeDelegate += this.ChangeObjectId;

      ListUpdate(CollectionAction.Add, obj);
      return obj;
    }

    public virtual void ListUpdate(CollectionAction action, T obj)
    {
    }
    /// <summary>
    /// Moves the entry from the old key to the new one. Dictionary.Add throws if the new id already
    /// belongs to another local object.
    /// </summary>
    private void ChangeObjectId(ConfigObj obj, string oldId)
    {
      ObjectDictionay.Remove(oldId);
      ObjectDictionay.Add(obj.ObjectIdentity, (T)obj);
    }

    public void Remove(T obj)
    {
      ObjectDictionay.Remove(obj.ObjectIdentity);
      obj.IdentityChangeDelegate -= this.ChangeObjectId;
      ListUpdate(CollectionAction.Remove, obj);
    }

    /// <summary>
    /// Count enumerates, so it also counts unshadowed parent entries when IterateOverParents is
    /// set. LocalCount counts only this collection's own entries.
    /// </summary>
    public int Count { get { return this.ToList().Count; } }
    public int LocalCount { get { return ObjectDictionay.Count; } }

    public IEnumerator<T> GetEnumerator()
    {
      foreach (var obj in ObjectDictionay.Values)
        yield return obj;

      // A parent item whose identity also exists locally is skipped, so the local version hides
      // it.
      if (IterateOverParents && ParentCollection != null)
      {
        foreach (var obj in ParentCollection)
          if (!ObjectDictionay.ContainsKey(obj.ObjectIdentity))
            yield return obj;
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }

    /// <summary>
    /// Unlike enumeration, this ignores the parent and leaves out objects whose Affinity is Hide.
    /// </summary>
    public IEnumerable<T> IterateLocal()
    {
      foreach (var obj in ObjectDictionay.Values)
        if (obj.Affinity != ObjectAffinity.Hide)
          yield return obj;
    }

    public List<T> ToList()
    {
      var list = new List<T>();

      foreach (var obj in this)
        list.Add(obj);

      return list;
    }
  }
}
