/*
 * Wraps the framework's pick-list manager with lookup, creation, item-adding, search, sort and
 * binding helpers, all working through the framework object taken from the ActLibrary at
 * construction. Lookups go by pick-list name and never create a list unless a create flag is
 * passed. Creation defaults to the AddressBook type. Item searches match descriptions without
 * regard to case, while value searches go through Items.FindByStringValue.
 */
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.ComponentModel;
using Act.Framework.Histories;
using Act.Framework.PickLists;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IxviVex
{
  public class PickLists
  {
    private ActLibrary act;
    private ActFramework actfwk;

    public PickLists(ActLibrary _ActLibrary)
    {
      this.act = _ActLibrary;
      // The framework reference is read once here, so every later call uses this instance.
      this.actfwk = this.act.actfwk;
    }

    public PickList new_PickList(string _Name)
    {
      // Always creates a new AddressBook list with no description and does not check for an
      // existing list of that name.
      return this.actfwk.PickLists.CreatePickList(PickListType.AddressBook, _Name);
    }

    public PickList getPickList(HistoryType historyType)
    {
      return this.actfwk.Histories.GetPicklistForHistoryType(historyType);
    }

    public PickList getPickList(ActivityType activityType)
    {
      return this.actfwk.Activities.GetRegardingPicklist(activityType);
    }

    public PickList getPickList(
      string _PickListName,
      bool _Create)
    {
      // Passes an empty description, so a list created on this path has none.
      return this.getPickList(_PickListName, _Create, string.Empty);
    }

    public PickList getPickList(
      string _PickListName,
      bool _Create,
      string _PickListDescription,
      List<PickListItem> _NewPickListItems)
    {
      return this.getPickList(_PickListName, _Create, _PickListDescription, _NewPickListItems, PickListType.AddressBook);
    }

    public PickList getPickList(
      string _PickListName,
      bool _Create,
      string _PickListDescription,
      List<PickListItem> _NewPickListItems,
      PickListType _PickListType)
    {
      // An existing list is returned untouched: the description, items and type arguments apply
      // only when a new list is created.
      PickList pickList = this.actfwk.PickLists.GetPickList(_PickListName);
      if (pickList == null && _Create)
      {
        pickList = this.actfwk.PickLists.CreatePickList(_PickListType, _PickListName, _PickListDescription);
        if (pickList != null && _NewPickListItems != null && _NewPickListItems.Count > 0)
        {
          foreach (PickListItem newPickListItem in _NewPickListItems)
            pickList.Items.Add(newPickListItem);
        }
        // Stores the new list together with the items added above.
        this.actfwk.PickLists.UpdatePickList(pickList);
      }
      return pickList;
    }

    public PickList getPickList(string _PickListName, bool _Create, string _PickListDescription)
    {
      PickList pickList = this.actfwk.PickLists.GetPickList(_PickListName);
      // Unlike the five-argument overload, this path makes no UpdatePickList call after creating
      // the list.
      return pickList != null || !_Create ? pickList : this.actfwk.PickLists.CreatePickList(PickListType.AddressBook, _PickListName, _PickListDescription);
    }

    public void addItem(string _PickListName, object _Value, string _Description)
    {
      try
      {
        // Passes false, so this overload never creates a missing list. It returns quietly when the
        // list is absent, and the empty catch also hides any failure while adding.
        PickList _PickList = this.getPickList(_PickListName, false);
        if (_PickList == null)
          return;
        this.addItem(ref _PickList, _Value, _Description);
      }
      catch
      {
      }
    }

    public void addItem(ref PickList _PickList, object _Value, string _Description)
    {
      if (_PickList != null)
      {
        // Skips the add when Items.Contains reports a match for an item built from the same value
        // and description. The list is saved only when an item was actually added.
        if (!_PickList.Items.Contains(new PickListItem(_Value, _Description)))
        {
          PickListItem pickListItem = new PickListItem(_Value, _Description);
          _PickList.Items.Add(pickListItem);
          this.actfwk.PickLists.UpdatePickList(_PickList);
        }
      }
    }

    public string findValue(PickList _PickList, string _Description)
    {
      string value = string.Empty;
      if (_PickList != null && _PickList.Items.Count > 0)
      {
        foreach (PickListItem pickListItem in _PickList.Items)
        {
          // The match ignores case and the first match wins. When the list is null or empty, or
          // nothing matches, the result is an empty string.
          if (pickListItem.Description.ToLower().Equals(_Description.ToLower()))
          {
            value = pickListItem.Value.ToString();
            break;
          }
        }
      }
      return value;
    }

    public string findDescription(PickList _PickList, string _Value)
    {
      // A null or empty value returns null, while a value with no matching item returns an empty
      // string, so callers can tell the two cases apart.
      if (string.IsNullOrEmpty(_Value))
        return null;
      string description = string.Empty;
      if (_PickList != null && _PickList.Items.Count > 0)
      {
        PickListItem _PickListItem = _PickList.Items.FindByStringValue(_Value, true);
        if (_PickListItem != null)
          description = _PickListItem.Description;
      }
      return description;
    }

    public PickListItem getItem_ByDescription(PickList pickList, string description)
    {
      if (pickList != null && pickList.Items.Count > 0)
      {
        foreach (PickListItem pickListItem in pickList.Items)
        {
          // The comparison ignores case and returns the first matching item, or null when none
          // matches.
          if (pickListItem.Description.ToLower() == description.ToLower())
            return pickListItem;
        }
      }
      return null;
    }

    public PickListItem getItem_ByValue(PickList pickList, string value)
    {
      PickListItem pickListItem;
      if (pickList != null && pickList.Items.Count > 0 && !string.IsNullOrEmpty(value))
      {
        pickListItem = pickList.Items.FindByStringValue(value, true);
        if (pickListItem != null)
          return pickListItem;
      }
      return null;
    }

    public List<string> getPickListNames(PickListType _FilterType)
    {
      List<string> pickListNames = new List<string>();
      // The collection from GetPickLists is cast to CollectionBase so it can be enumerated.
      foreach (PickList pickList in (CollectionBase) this.actfwk.PickLists.GetPickLists())
      {
        if (pickList.Type == _FilterType)
          pickListNames.Add(pickList.Name);
      }
      return pickListNames;
    }

    public List<PickListItem> sortByDescription(PickList _PickList)
    {
      List<PickListItem> pickListItemList = new List<PickListItem>();
      // Copies the items into a new list, so sorting leaves the pick list's own order unchanged.
      foreach (PickListItem pickListItem in _PickList.Items)
        pickListItemList.Add(pickListItem);
      pickListItemList.Sort(new PickListSort());
      return pickListItemList;
    }

    public PickListFieldBindingInfo getBindingInfo(DBFieldDescriptor _FieldDescriptor)
    {
      return ((IPickListControlSupport) this.actfwk.PickLists).GetPickListBindingInfo(_FieldDescriptor);
    }

    public bool IsMultiSelect(DBFieldDescriptor _FieldDescriptor)
    {
      return this.getBindingInfo(_FieldDescriptor).IsMultiSelect;
    }

    public List<string> getPickListValues(string PICKLISTNAME, bool ADD_BLANK, string matchingDescription = null)
    {
      PickList pickList = this.getPickList(PICKLISTNAME, false);
      // The list is looked up without being created, and matchContains is fixed at false, so any
      // matchingDescription must equal the description exactly, with case counted.
      return this.getPickListValues(pickList, ADD_BLANK, matchingDescription, false);
    }

    public List<string> getPickListValues(PickList PICKLIST, bool ADD_BLANK, string matchingDescription = null, bool matchContains = false)
    {
      List<string> pickListValues = new List<string>();
      if (PICKLIST != null && PICKLIST.Items.Count > 0)
      {
        // The blank entry is added only when the list has items. An empty or missing list gives an
        // empty result even when ADD_BLANK is true.
        if (ADD_BLANK)
          pickListValues.Add("");
        foreach (PickListItem pickListItem in PICKLIST.Items)
        {
          try
          {
            if (matchingDescription != null)
            {
              if (matchContains)
              {
                // Contains mode ignores case and skips items whose description is blank. Each
                // entry is the item's ToString() text, not its Value.
                if (!string.IsNullOrWhiteSpace(pickListItem.Description) && pickListItem.Description.ToLower().Contains(matchingDescription.ToLower()))
                  pickListValues.Add(pickListItem.ToString());
              }
              else if (matchingDescription.Equals(pickListItem.Description))
                pickListValues.Add(pickListItem.ToString());
            }
            else
              pickListValues.Add(pickListItem.ToString());
          }
          catch
          {
          }
        }
      }
      return pickListValues;
    }

    private class PickListSort : IComparer<PickListItem>
    {
      public int Compare(PickListItem x, PickListItem y)
      {
        try
        {
          // Sorts descriptions as numbers, so "9" comes before "10", which is the reverse of
          // string order. A description that does not convert to Int16, such as "abc" or "40000",
          // makes the comparison return 0, so that pair counts as equal.
          return Convert.ToInt16(x.Description).CompareTo(Convert.ToInt16(y.Description));
        }
        catch
        {
          return 0;
        }
      }
    }
  }
}
