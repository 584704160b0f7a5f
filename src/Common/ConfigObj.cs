/*
 * Base for configuration objects that expose an identity, a visibility affinity and a static flag.
 * Subclasses call ParentUpdateCheck before changing a static object; it logs and throws, naming
 * the calling member taken from the stack. IdentityChangeDelegate lets an owning collection re-key
 * the object when its identity changes.
 */
using System.Diagnostics;
using System.Web.Caching;

namespace QuaneVo.Api.Common
{
  public abstract class ConfigObj
  {
    ObjectAffinity affinity;

    public abstract string ObjectIdentity { get; }

    protected PageInfo pageInfo { get { return PageInfoCache.GetPageInfo(logInfo: true); } }

    protected ConfigObj()
    {
    }

    /// <summary>
    /// A copy takes the affinity but is never static, so a copy of a parent object can be edited.
    /// </summary>
    protected ConfigObj(ConfigObj other)
    {
      this.IsStatic = false;
      this.affinity = other.affinity;
    }

    public ObjectAffinity Affinity
    {
      get { return affinity; }
      set { affinity = value; }
    }

    public bool IsStatic { get; set; }

    public bool IsUpdatable
    {
      get { return !IsStatic; }
    }

    protected void ParentUpdateCheck(string ignored = null)
    {
      if (IsStatic)
      {
        // Frame 1 is the method that called ParentUpdateCheck, typically a property setter.
        var method = new StackFrame(1, false).GetMethod();
        var errorMessage = $"Attempt to change a parent object, {this.ToString()} property:{method.DeclaringType}.{method.Name}";

        logger.Error(errorMessage);

        throw new WrStaticModificationException(errorMessage);
      }
    }

    internal ObjectIdentityChangeDelegate IdentityChangeDelegate { get; set; }

    private static Logger logger = Log.GetLogger("Lanvalin Logger");
  }
}
