/*
 * Loads and saves custom options, each with an id, a type and a list of item ids, from related
 * DataSet tables. Locally defined options are added first. Parent-configuration options not
 * already present are then added as copies marked IsFromParent, and SaveData writes only options
 * without that mark. Changing an option's id, type or list string clears the mark, so an edited
 * inherited option is saved as a local one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace QuaneVo.Api.Common
{
  public class CustomOptionListItemCollection : List<CustomOptionListItem>
  {
    public CustomOptionListItemCollection()
    {
    }

    public CustomOptionListItemCollection(CustomOptionListItemCollection other)
    {
      foreach (var ci in other)
        this.Add(new CustomOptionListItem(ci));
    }

    /// <summary>
    /// Clears first so that each load replaces the items; with no rows the collection stays empty.
    /// </summary>
    public void LoadData(DataRow[] drs)
    {
      Clear();

      if (drs == null || drs.Length == 0)
        return;

      // The column is checked once, on the first row's table, and all rows are read as if they
      // come from that table.
      Utilities.VerifyColumnName(drs[0].Table, "option_list_item_id");

      foreach (DataRow dr in drs)
      {
        CustomOptionListItem cli = new CustomOptionListItem();
        cli.Id = dr["option_list_item_id"].ToString();

        Add(cli);
      }
    }
  }

  public class CustomOptionListItem
  {
    protected string id;
    public CustomOptionListItem()
    {
    }

    public CustomOptionListItem(CustomOptionListItem other)
    {
      this.id = other.id;
    }

    public string Id { get { return id; } set { id = value; } }

    /// <summary>
    /// The new row is linked to parentDr, which must belong to a DataSet that has an
    /// option_list_item table.
    /// </summary>
    public void SaveData(DataRow parentDr)
    {
      DataTable configdt = parentDr.Table.DataSet.Tables["option_list_item"];
      DataRow newDr = configdt.NewRow();
      newDr.SetParentRow(parentDr);
      configdt.Rows.Add(newDr);

      newDr["option_list_item_id"] = this.Id;
    }
  }

  public class CustomOptionCollection : ConfigCollection<CustomOption>
  {
    public CustomOptionCollection()
      : base(includeParent: true)
    {
    }

    [Obsolete("PageInfo parameter is no longer required")]
    public CustomOptionCollection(PageInfo pageInfo)
      : base(includeParent: true)
    {
    }

    public CustomOptionCollection(PageInfo pageInfo, DataTable dt)
         : base(includeParent: true)
    {
      Clear();
      LoadData(pageInfo, dt);
    }

    /// <summary>
    /// A null DataSet or a missing table gives a null table, and then only parent options are
    /// merged.
    /// </summary>
    public void LoadData(PageInfo pageInfo, DataSet ds)
    {
      Clear();
      LoadData(pageInfo, ds?.Tables["customoption"]);
    }

    public void LoadData(PageInfo pageInfo, DataTable dt)
    {
      if (dt != null)
      {
        Utilities.VerifyColumnName(dt, "option_id");
        Utilities.VerifyColumnName(dt, "option_type");

        foreach (DataRow dr in dt.Rows)
        {
          CustomOption customOption = new CustomOption();
          customOption.Id = dr["option_id"].ToString();
          // The type name is matched without regard to case; an unknown name throws and stops the
          // load.
          customOption.Type = (wrCustomOptionType)System.Enum.Parse(typeof(wrCustomOptionType), dr["option_type"].ToString(), true);
          // Items come through the customoption_option_list_item relation; GetChildRows throws if
          // the DataSet does not define it.
          DataRow[] drs = dr.GetChildRows("customoption_option_list_item");
          customOption.ListItems.LoadData(drs);


          Add(customOption);
        }
      }

      // GetObjectById also searches any ParentCollection set on this collection, so an option
      // found there is not copied.
      var parentOptionCollection = pageInfo.SetupData.ParentConfig?.CustomOptions;

      if (parentOptionCollection != null)
      {
        foreach (CustomOption co in parentOptionCollection)
        {
          if (GetObjectById(co.Id) == null)
          {
            Add(new CustomOption(co) { IsFromParent = true });
          }
        }
      }
    }

    public void SaveData(DataSet ds)
    {
      DataTable option_data = ds.Tables["customoption"];

      // Enumeration may include parent-collection entries, but options marked IsFromParent are
      // never written.
      foreach (CustomOption co in this)
      {
        if (!co.IsFromParent)
        {
          DataRow dr = option_data.NewRow();
          dr["option_id"] = co.Id;
          dr["option_type"] = co.Type;
          option_data.Rows.Add(dr);

          foreach (CustomOptionListItem item in co.ListItems)
          {
            item.SaveData(dr);
          }
        }
      }
    }

    public CustomOption GetCustomOption(string id)
    {
      return GetObjectById(id);
    }
  }

  public class CustomOption : ConfigObj
  {
    protected string id;
    wrCustomOptionType type;
    CustomOptionListItemCollection listItems;


    bool isFromParent;
    public bool IsFromParent { get { return isFromParent; } set { isFromParent = value; } }

    public CustomOption()
    {
    }

    public CustomOption(CustomOption other)
    {
      this.id = other.id;
      this.type = other.type;
      // List items are copied one at a time, so editing the copy's list leaves the source
      // unchanged.
      this.listItems = new CustomOptionListItemCollection(other.ListItems);
    }

    public override string ObjectIdentity { get { return id; } }

    public string Id
    {
      get { return id; }
      set
      {
        // Only a real change clears IsFromParent and notifies the owning collection, which re-keys
        // the entry under the new id.
        if (id != value)
        {
          IsFromParent = false;
          var oldId = this.ObjectIdentity;
          id = value;
          IdentityChangeDelegate?.Invoke(this, oldId);
        }
      }
    }

    public wrCustomOptionType Type { get { return type; } set { if (type != value) { IsFromParent = false; type = value; } } }

    public CustomOptionListItemCollection ListItems { get { if (listItems == null) listItems = new CustomOptionListItemCollection(); return listItems; } }

    /// <summary>
    /// Joins item ids with the |~| separator, so items a and b give a|~|b. The setter splits on the
    /// same separator and replaces every item.
    /// </summary>
    public string ListItemStr
    {
      get
      {
        StringBuilder retVal = new StringBuilder();

        for (int i = 0; i < ListItems.Count; i++)
        {
          if (i > 0)
            retVal.Append("|~|");
          retVal.Append(ListItems[i].Id);
        }
        return retVal.ToString();
      }
      set
      {
        IsFromParent = false;

        ListItems.Clear();

        string[] valueList = Utilities.SplitString(value, "|~|");
        for (int i = 0; i < valueList.Length; i++)
        {
          CustomOptionListItem coitem = new CustomOptionListItem();
          coitem.Id = valueList[i];
          ListItems.Add(coitem);
        }
      }
    }

  }
}
