/*
 * Asks each cell in a list to refresh its clip-area state, but only once both ScrollView and Grid
 * are set; otherwise it logs a warning and returns.
 */
using UnityEngine;
using System.Collections.Generic;
using WaterToss;

public class ClipAreaChecker
{
    public UIScrollView ScrollView { get; set; }
    public UIGrid Grid { get; set; }
    public Vector3 ScrollViewStartPosition { get; set; }

    public void UpdateInClipArea<T>(List<T> cellList)
    {
        if (ScrollView == null)
        {
            Debug.LogWarning("ClipAreaChecker - ScrollView Is Null!");
            return;
        }

        if (Grid == null)
        {
            Debug.LogWarning("ClipAreaChecker - Grid Is Null!");
            return;
        }

        for (int i = 0; i < cellList.Count; ++i)
        {
            // Elements that aren't a UIBaseCustomCell become null and are skipped.
            UIBaseCustomCell item = cellList[i] as UIBaseCustomCell;
            if (item != null)
                item.UpdateInClipArea();
        }
    }
}
