/*
 * List of protected objects that can be frozen. MarkAsStatic sets its own flag and the flag of
 * each current member. After that, Clear and adding a new object throw
 * WrStaticModificationException, while reading, counting and enumeration still work.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace QuaneVo.Api.Common
{
  public abstract class WrProtectedList<T> : IEnumerable<T>
       where T : WrProtectedObject
  {
    protected List<T> collection;
    public WrProtectedList()
    {
      collection = new List<T>();
    }

    private bool isStatic;
    internal bool IsStatic { get { return isStatic; } }

    internal void MarkAsStatic()
    {
      isStatic = true;
      foreach (T obj in collection)
        obj.IsStatic = true;
    }

    internal void UpdateCheck()
    {
      if (IsStatic)
      {
        var e = new WrStaticModificationException("Attempt to update static object. " + GetType().Name + ":" + WrProtectedObject.GetCallersName(2));
        throw e;
      }
    }

    public int Count
    {
      get
      {
        return collection.Count;
      }
    }

    public void Clear()
    {
      UpdateCheck();
      collection.Clear();
    }

    public T this[int i]
    {
      get
      {
        return collection[i];
      }
    }

    /// <summary>
    /// Objects already present are skipped before the static check, so adding one to a frozen list
    /// does nothing instead of throwing.
    /// </summary>
    public void Add(T obj)
    {
      if (!this.Contains(obj))
      {
        UpdateCheck();

        collection.Add(obj);
      }
    }

    public IEnumerator<T> GetEnumerator()
    {
      foreach (T obj in collection)
        yield return obj;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }
  }
}
