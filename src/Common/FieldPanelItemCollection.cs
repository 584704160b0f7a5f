/*
 * Holds field panel items, each with an id, type and value, loaded from a DataSet and written back
 * to it. Loading reads the children of the first fieldpanelitems row through the
 * fieldpanelitems_fieldpanelitem relation. When that table is missing or has no rows, it fills
 * three default formula items instead. Saving writes one fieldpanelitems parent row and links each
 * item row to it.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace QuaneVo.Api.Common
{
  public class FieldPanelItemCollection : List<FieldPanelItem>
  {
    public FieldPanelItemCollection()
    {
    }

    public FieldPanelItemCollection(DataTable dt)
    {
      LoadData(dt);
    }

    /// <summary>
    /// Linear search returning the first item with that id, or null; ids are not checked for
    /// uniqueness.
    /// </summary>
    public FieldPanelItem GetFieldPanelItem(string id)
    {
      foreach(FieldPanelItem fpi in this)
      {
        if (fpi.Id == id)
          return fpi;
      }
      return null;
    }

    public void LoadData(DataSet ds)
    {
      if (ds == null)
        return;

      LoadData(ds.Tables["fieldpanelitems"]);
    }

    public void LoadData(DataTable dt)
    {
      //Clear everything
      Clear();

      //Load the data
      if (dt != null && dt.Rows.Count > 0)
      {
        // Only the first parent row is read; children of any other rows are ignored.
        foreach (DataRow dr in dt.Rows[0].GetChildRows("fieldpanelitems_fieldpanelitem"))
        {
          FieldPanelItem fpi = new FieldPanelItem();
          fpi.Id = dr["id"].ToString();
          fpi.Type = (wrFieldPanelItemType)Enum.Parse(typeof(wrFieldPanelItemType), dr["type"].ToString(), true);
          fpi.Value = dr["value"].ToString();
          Add(fpi);
        }
      }
      else
      {
        Add(new FieldPanelItem() { Id = "PageNumberFieldItem", Type = wrFieldPanelItemType.Formula, Value = "@pageNumber@" });
        Add(new FieldPanelItem() { Id = "TodayDateFieldItem", Type = wrFieldPanelItemType.Formula, Value = "today()" });
        Add(new FieldPanelItem() { Id = "TodayDateTimeFieldItem", Type = wrFieldPanelItemType.Formula, Value = "now()" });
      }
    }

    public void SaveData(DataSet ds)
    {
      DataTable fpitems = ds.Tables["fieldpanelitems"];
      DataTable fpitem = ds.Tables["fieldpanelitem"];

      DataRow newFPItemsRow = fpitems.NewRow();
      fpitems.Rows.Add(newFPItemsRow);

      // An empty list saved this way loads back as a parent row with no children, which gives an
      // empty list rather than the three defaults.
      if (Count == 0)
      {
        newFPItemsRow["dummy"] = "";
      }

      foreach (FieldPanelItem dsi in this)
      {
        DataRow newFPItemRow = fpitem.NewRow();
        fpitem.Rows.Add(newFPItemRow);

        newFPItemRow.SetParentRow(newFPItemsRow);
        newFPItemRow["id"] = dsi.Id;
        newFPItemRow["type"] = dsi.Type;
        newFPItemRow["value"] = dsi.Value;
      }
    }
  }

  public class FieldPanelItem
  {
    public string Id { get; set;}

    public wrFieldPanelItemType Type { get; set; }

    public string Value { get; set; }
  }
}
