/*
 * Reads a configuration's type, lifespan and parent name from the last row of a config table, and
 * can write them back as a new row. Missing columns or empty values leave the defaults: DYNAMIC
 * type, zero lifespan and no parent.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;

using log4net;

namespace QuaneVo.Api.Common
{
  public class ConfigOptions
  {
    public int LifeSpan;
    public string Parent;

    public ConfigType ConfigurationType = ConfigType.DYNAMIC;

    public ConfigOptions(PageInfo pageInfo, DataTable dt)
    {
      //Multiple rows are both accepated, the last one found will be taken
      if (dt != null && dt.Rows.Count > 0)
      {
        DataRow dr = dt.Rows[dt.Rows.Count - 1];
        string lifespanStr;

        if (dt.Columns.Contains("type"))
        {
          // The cast throws if the cell is DBNull. An unrecognised name makes TryParse set the
          // enum's zero value, which is not necessarily DYNAMIC.
          var typeString = (string)dr["type"];
          if (!string.IsNullOrEmpty(typeString))
            Enum.TryParse(typeString, out ConfigurationType);
        }

        if (dt.Columns.Contains("lifespan"))
        {
          lifespanStr = dr["lifespan"].ToString();
          if (!string.IsNullOrEmpty(lifespanStr))
            int.TryParse(lifespanStr, out LifeSpan);

          // Positive values under 60 are raised to 60, so 30 becomes 60. Zero and negative values
          // pass through unchanged.
          if (LifeSpan > 0 && LifeSpan < 60)
          {
            logger.Warn("Lifespan must not be less that 60s");
            LifeSpan = 60;
          }
        }

        if (dt.Columns.Contains("parent") && dr["parent"] != DBNull.Value)
        {
          string parentStr = (string)dr["parent"];

          if (!string.IsNullOrEmpty(parentStr))
            Parent = parentStr;
        }

        logger.Info($"ConfigOptions: Type:{ConfigurationType} LifeSpan:{LifeSpan} Parent:{Parent}");
      }
    }

    public ConfigOptions()
    {
    }

    public void SaveData(DataSet ds)
    {
      DataTable configdt = ds.Tables["config"];
      DataRow newDr = configdt.NewRow();
      newDr["lifespan"] = LifeSpan;
      newDr["type"] = ConfigurationType;
      newDr["parent"] = Parent;

      configdt.Rows.Add(newDr);
    }

    private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
  }
}
