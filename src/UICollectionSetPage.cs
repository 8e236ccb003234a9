/*
 * Lays out all collection sets as pages of rows on the collection screen, with an extra last page
 * for collections that belong to no set. MakePageIndices sorts the sets, packs them into pages by
 * pixel height using GetCellHeight, and gathers the set-less collections. The maxPage value set in
 * Init is only right once those results exist. SetPage clears the grid and creates one
 * UICollectionSetCell per five collections, either for the sets of that page or for the set-less
 * list on the last page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melvezo;
using WaterToss;
using static WaterToss.GameData;
using UnityEngine;

public class UICollectionSetPage : UIBasePage
{
    /// <summary>
    /// Layout sizes in pixels: a row of icons, the gap between rows, the space between sets, the
    /// name and effect labels under a set, and the visible page height.
    /// </summary>
    const int SPRITE_HEIGHT = 90;
    const int SPRITE_GAP_HEIGHT = 30;
    const int PADDING_HEIGHT = 40;
    const int DESCRIPTIONS_HEIGHT = 85;
    const int PANEL_HEIGHT = 600;
    /// <summary>
    /// Page number, starting at 1, mapped to the sets shown on it in sort order.
    /// </summary>
    Dictionary<int, List<CollectionSet>> pages = new Dictionary<int, List<CollectionSet>>();
    List<Collection> singleCollections = new List<Collection>();

    public UICollectionSetPage()
    {
        this.panelHeight = PANEL_HEIGHT;
    }

    public override void Init(UIPanel panel, UIGrid collectionGrid, UIEButtonForm rewindButton, UIEButtonForm leftButton, UIEButtonForm rightButton, UIEButtonForm forwardButton, UILabel label)
    {
        base.Init(panel, collectionGrid, rewindButton, leftButton, rightButton, forwardButton, label);
        // One page per packed set page, plus a trailing page when any set-less collections exist.
        this.maxPage = this.pages.Count; 
        if (this.singleCollections.Count > 0)
        {
            this.maxPage++;
        }
    }

    protected override void SetPage(int pageNumber)
    {
        base.SetPage(pageNumber);

        this.ClearPage();

        // 마지막 페이지가 단독 컬렉션을 출력한다.
        if (this.maxPage == pageNumber && this.singleCollections.Count > 0)
        {
            this.SetSingleCollectionPage();
        }
        else
        {
            this.SetCollectionSetPage(pageNumber);
        }

        this.Refresh();
    }

    protected override void MakePageIndices()
    {
        base.MakePageIndices();

        this.MakeCollectionPageIndices();
        this.MakeSingleCollectionPageIndex();
    }

    /// <summary>
    /// Height of one set: rows of 90, gaps of 30 between rows, and 85 for the labels. For example,
    /// 2 rows give 180 + 30 + 85 = 295, and 1 row gives 175.
    /// </summary>
    protected override int GetCellHeight(int collectionRow)
    {
        var height = collectionRow * SPRITE_HEIGHT;
        height += ((collectionRow - 1) * SPRITE_GAP_HEIGHT);
        height += DESCRIPTIONS_HEIGHT;
        return height;
    }

    private void MakeCollectionPageIndices()
    {
        var collectionSets = Model.GameData.CollectionSets.Select(x => x.Value).ToList();

        // Ascending SortIndex order decides where each set lands in the pages.
        collectionSets.Sort(delegate(CollectionSet x, CollectionSet y)
        {
            return x.SortIndex - y.SortIndex;
        });

        int length = collectionSets.Count;
        var page = 1;
        var remainHeight = this.panelHeight;
        this.pages.Clear();
        this.pages.Add(1, new List<CollectionSet>());

        for (int i = 0; i < length; i++)
        {
            var collectionSet = collectionSets[i];
            // Rows of five, rounded up: 5 collections give 1 row, 6 give 2.
            var collectionRow = ((collectionSet.Collections.Count - 1) / 5) + 1;
            var cellHeight = this.GetCellHeight(collectionRow);

            // A set fits when the space left strictly exceeds its height plus 40 of padding; the
            // padding is skipped for the first set on a page. With 600: a 295 set leaves 305, and
            // a 175 set needs 215 and leaves 90. The next 175 set needs 215, so it opens page 2
            // with 425 left.
            if (remainHeight > cellHeight + (remainHeight != panelHeight ? PADDING_HEIGHT : 0))
            {
                if (remainHeight != panelHeight)
                {
                    remainHeight -= PADDING_HEIGHT;
                }

                remainHeight -= cellHeight;
            }
            else
            {
                page++;
                this.pages.Add(page, new List<CollectionSet>());
                // The new page already holds this set, so its height is taken at once without
                // padding.
                remainHeight = this.panelHeight - cellHeight;
            }

            this.pages[page].Add(collectionSet);
        }
    }

    private void MakeSingleCollectionPageIndex()
    {
        this.singleCollections.Clear();

        // A collection is set-less when every entry in SetIds is 0, including when SetIds is
        // empty.
        foreach (var item in Model.GameData.Collections)
        {
            var collection = item.Value;
            bool found = false;

            for (int i = 0; i < collection.SetIds.Length; i++)
            {
                var id = collection.SetIds[i];
                if (id != 0)
                {
                    found = true;
                    break;
                }
            }

            if (found)
            {
                continue;
            }

            this.singleCollections.Add(collection);
        }
    }

    private void SetCollectionSetPage(int pageNumber)
    {
        var collectionSets = this.pages[pageNumber];
        var length = collectionSets.Count;

        for (int i = 0; i < length; i++)
        {
            var collectionSet = collectionSets[i];

            // One row cell per five collections; j is the row's first index within the set.
            for (int j = 0; j < collectionSet.Collections.Count; j = j + 5)
            {
                var gameObject = this.CreateCellObject("CollectionSet_Cell", "CollectionUIController.InitCollectionSets()");

                if (gameObject == null)
                {
                    Debug.Log("CollectionUIController - InitCollectionSets >> No Instances");
                    // Only this set's remaining rows are skipped; later sets still get their rows.
                    break;
                }

                var setCell = gameObject.GetComponent<UICollectionSetCell>();
                setCell.transform.parent = gridTransform;
                setCell.transform.localScale = Vector3.one;
                setCell.transform.localPosition = Vector3.zero;
                // Zero-padded names such as 0002_0005 (third set on the page, row from index 5)
                // sort as strings in set-then-row order.
                setCell.transform.name = string.Format("{0:0000}_{1:0000}", i, j);
                gameObject.SetActive(true);

                setCell.SetCollectionSetInfo(collectionSet, collectionSet.Collections, j);
                activeCells.Add((setCell.gameObject));
            }

            // An empty spacer named like 0002_padding, which sorts after that set's rows, is added
            // once per set index. It is not put in activeCells, and the Find check keeps it from
            // being added twice when pages are rebuilt.
            var paddingName = string.Format("{0:0000}_padding", i);
            var paddingTransform = gridTransform.Find(paddingName);

            if (paddingTransform == null)
            {
                var paddingObject = new GameObject(paddingName);
                gridTransform.AttachChild(paddingObject.transform, false);
            }
        }
    }

    private void SetSingleCollectionPage()
    {
        // Set-less collections go in rows of five named 0000_0000, 0000_0005 and so on.
        for (int i = 0; i < this.singleCollections.Count; i += 5)
        {
            var gameObject = this.CreateCellObject("CollectionSet_Cell", "CollectionUIController.InitCollectionSets()");

            if (gameObject == null)
            {
                Debug.Log("CollectionUIController - InitCollectionSets >> No Instances");
                break;
            }

            var setCell = gameObject.GetComponent<UICollectionSetCell>();
            setCell.transform.parent = gridTransform;
            setCell.transform.localScale = Vector3.one;
            setCell.transform.localPosition = Vector3.zero;
            setCell.transform.name = string.Format("0000_{0:0000}", i);
            gameObject.SetActive(true);

            // 단일 컬렉션 표시
            setCell.SetCollectionSetInfo(null, this.singleCollections, i);
            activeCells.Add(setCell.gameObject);
        }
    }
}
