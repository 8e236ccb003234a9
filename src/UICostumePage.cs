/*
 * Splits all costumes into pages of three-costume rows and builds the rows for the current page.
 * MakeCostumePageIndices sorts the costumes by SortIndex and packs rows into pages by height, and
 * Init takes the page count from the result. SetPage clears the grid and fills one UINanaSetCell
 * per three costumes of that page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melvezo;
using WaterToss;
using static WaterToss.GameData;
using UnityEngine;

public class UICostumePage : UIBasePage
{
    /// <summary>
    /// Three costumes per row, a fixed 175-pixel row, and nine costumes per page, which is the
    /// count that 600 pixels of 175-high rows allow.
    /// </summary>
    const int NANA_COUNT_PER_CELL = 3;
    const int SPRITE_HEIGHT = 175;
    const int NANA_COUNT_ONE_VIEW = 9;
    const int PANEL_HEIGHT = 600;

    Dictionary<int, List<Nana>> pages = new Dictionary<int, List<Nana>>();

    public UICostumePage()
    {
        this.panelHeight = PANEL_HEIGHT;
    }

    public override void Init(UIPanel panel, UIGrid collectionGrid, UIEButtonForm rewindButton, UIEButtonForm leftButton, UIEButtonForm rightButton, UIEButtonForm forwardButton, UILabel label)
    {
        base.Init(panel, collectionGrid, rewindButton, leftButton, rightButton, forwardButton, label);
        this.maxPage = this.pages.Count;
    }

    protected override void MakePageIndices()
    {
        base.MakePageIndices();

        this.MakeCostumePageIndices();
    }

    protected override int GetCellHeight(int collectionRow)
    {
        return SPRITE_HEIGHT;
    }

    protected override void SetPage(int pageNumber)
    {
        base.SetPage(pageNumber);

        this.ClearPage();
        this.SetCostumePage(pageNumber);

        this.Refresh();
    }

    private void MakeCostumePageIndices()
    {
        var nanas = Model.GameData.Nanas.Select(x => x.Value).ToList();

        nanas.Sort(delegate (Nana x, Nana y)
        {
            return x.SortIndex - y.SortIndex;
        });

        int length = nanas.Count;
        var page = 1;
        var remainHeight = this.panelHeight;
        this.pages.Clear();
        this.pages.Add(1, new List<Nana>());

        // Rows fit while the space left exceeds 175: 600, 425 and 250 each pass, but 75 does not.
        // The fourth row therefore starts a new page, giving three rows, or nine costumes, per
        // page.
        for (int i = 0; i < length; i = i + NANA_COUNT_PER_CELL)
        {
            var cellHeight = this.GetCellHeight(1);
            if (remainHeight > cellHeight)
            {
                remainHeight -= cellHeight;
            }
            else
            {
                page++;
                this.pages.Add(page, new List<Nana>());
                remainHeight = this.panelHeight - cellHeight;
            }

            // The final row may be short: 10 costumes leave one costume for the row at index 9.
            var remainCount = Mathf.Min(NANA_COUNT_PER_CELL, length - i);
            var range = nanas.GetRange(i, remainCount);

            foreach (var nana in range)
            {
                this.pages[page].Add(nana);
            }
        }
    }

    private void SetCostumePage(int pageNumber)
    {
        var nanas = this.pages[pageNumber];
        var count = nanas.Count;

        for (int i = 0; i < count; i = i + NANA_COUNT_PER_CELL)
        {
            var gameObject = CreateCellObject("NanaSet_Cell", "CollectionUIController.InitNanaCostumes()");

            if (gameObject == null)
            {
                Debug.Log("CollectionUIController - InitNanaCostumes >> No Instances");
                break;
            }

            var nanaCell = gameObject.GetComponent<UINanaSetCell>();
            nanaCell.transform.parent = gridTransform;
            nanaCell.transform.localScale = Vector3.one;
            nanaCell.transform.localPosition = Vector3.zero;
            // Row names 0001, 0004, 0007 follow the first costume index of each row.
            nanaCell.transform.name = string.Format("{0:0000}", i + 1);
            gameObject.SetActive(true);

            // The underline is drawn under every row except the page's last: with 9 costumes, i =
            // 6 gives 9 - 3 - 6 = 0, so no line.
            var showUnderLine = (count - NANA_COUNT_PER_CELL - i > 0);
            // Numbers run on across pages: page 2 with i = 3 gives (2 - 1) * 9 + 3 + 1 = 13.
            var num = (pageNumber - 1) * NANA_COUNT_ONE_VIEW + i + 1;
            nanaCell.SetNanaInfo(num, i, nanas, showUnderLine);
            activeCells.Add(nanaCell.gameObject);
        }
    }
}
