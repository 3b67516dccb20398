/*
 * Fills a list of CostItem rows from a list of cost types, reusing existing children and
 * instantiating more when needed. SetType first adopts any child under the parent, or under grid
 * when set, that listItems does not hold yet, so items placed in the scene are reused. It then
 * activates the first types.Count items, hands each its type, and deactivates the rest.
 */
using System.Collections.Generic;
using UnityEngine;

public class CostList : CustomList<CostItem.Data>
{
    public void SetType(List<Chart.CostType> types)
    {
        // A null list leaves the current items unchanged.
        if (types == null)
        {
            return;
        }

        if (grid == null)
        {
            // Children are scanned only when there are more of them than tracked items; Contains
            // prevents adding one twice.
            if (listParent.childCount > listItems.Count)
            {
                for (int i = 0; i < listParent.childCount; i++)
                {
                    ListItem<CostItem.Data> listItem = listParent.GetChild(i).GetComponent<ListItem<CostItem.Data>>();
                    if (!listItems.Contains(listItem))
                    {
                        listItems.Add(listItem);
                    }
                }
            }
        }
        else
        {
            if (grid.transform.childCount > listItems.Count)
            {
                for (int i = 0; i < grid.transform.childCount; i++)
                {
                    ListItem<CostItem.Data> listItem = grid.transform.GetChild(i).GetComponent<ListItem<CostItem.Data>>();
                    if (!listItems.Contains(listItem))
                    {
                        listItems.Add(listItem);
                    }
                }
            }
        }

        currentCount = types.Count;
        for (int i = 0; i < types.Count; i++)
        {
            if (listItems.Count <= i)
            {
                GameObject obj = Object.Instantiate(itemObj, grid == null ? listParent : grid.transform);
                obj.name = itemObj.name + "_" + i;

                ListItem<CostItem.Data> item = obj.GetComponent<ListItem<CostItem.Data>>();
                listItems.Add(item);

                // New items get the list's click handler, while adopted ones keep whatever handler
                // they had.
                if (clickEvent != null)
                    item.SetEvent(clickEvent);
            }

            listItems[i].gameObject.SetActive(true);
            (listItems[i] as CostItem).Set(types[i]);
        }

        // With 3 types and 5 items, items 0 to 2 show and items 3 and 4 are hidden; with 7 types,
        // two new items are created above.
        if (types.Count < listItems.Count)
        {
            for (int i = types.Count; i < listItems.Count; i++)
            {
                listItems[i].gameObject.SetActive(false);
            }
        }
    }
}
