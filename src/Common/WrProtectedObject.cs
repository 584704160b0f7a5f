/*
 * Base for objects that can be frozen: UpdateCheck throws WrStaticModificationException when
 * IsStatic is set, naming the type and a calling method.
 */
using System.Diagnostics;

namespace QuaneVo.Api.Common
{
  public class WrProtectedObject
  {
    internal bool IsStatic { get; set; }

    protected void UpdateCheck()
    {
      if (IsStatic)
      {
        var e = new WrStaticModificationException("Attempt to update static object. " + GetType().Name + ":" + GetCallersName(2));
        throw e;
      }
    }

    /// <summary>
    /// Level 2 skips this method and its direct caller, so when called from UpdateCheck it names
    /// the member that called UpdateCheck.
    /// </summary>
    public static string GetCallersName(int level = 2)
    {
      var frame = new StackTrace().GetFrame(level);
      var method = frame.GetMethod();

      return method.Name;
    }
  }
}
