/*
 * Base for paged grid views. It keeps 1-based current and last page numbers, sets the navigation
 * buttons and a page label to match, and pools cell objects under a grid. Subclasses provide
 * MakePageIndices, GetCellHeight and SetPage. Every navigation method routes through SetPage,
 * which updates the buttons and marks the panel dirty.
 */
using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using WaterToss;

public class UIBasePage
{
	protected int panelHeight = 100;
	protected int currentPage = 1;
	protected int maxPage = 1;
	private UIGrid grid;
	protected Transform gridTransform;
	private UIEButtonForm rewindButton;
	private UIEButtonForm leftButton;
	private UIEButtonForm rightButton;
	private UIEButtonForm forwardButton;
	private UILabel label;
	private UIPanel panel;

	protected List<GameObject> activeCells = new List<GameObject>();

	public virtual void Init(UIPanel panel, UIGrid collectionGrid, UIEButtonForm rewindButton, UIEButtonForm leftButton,
		UIEButtonForm rightButton, UIEButtonForm forwardButton, UILabel label)
	{
		grid = collectionGrid;
		this.rewindButton = rewindButton;
		this.leftButton = leftButton;
		this.rightButton = rightButton;
		this.forwardButton = forwardButton;
		this.label = label;
		this.panel = panel;
		gridTransform = collectionGrid.transform;
		// Runs the subclass hook, then starts at page 1 of 1.
		MakePageIndices();
		currentPage = 1;
		maxPage = 1;
	}

	protected virtual void SetPage(int pageNumber)
	{
		currentPage = pageNumber;
		UpdateUIState(pageNumber);

		panel.SetDirty();
	}

	public void ShowCurrentPage()
	{
		SetPage(currentPage);
	}
	public void Rewind()
	{
		if(currentPage == 1)
			return;
		SetPage(1);
	}
	public void Left()
	{
		if(currentPage == 1)
			return;
		currentPage--;
		SetPage(currentPage);
	}
	public void Right()
	{
		if(currentPage == maxPage)
			return;
		currentPage++;
		SetPage(currentPage);
	}
	public void Forward()
	{
		if(currentPage == maxPage)
			return;
		SetPage(maxPage);
	}
	protected virtual void MakePageIndices()
	{
	}

	protected virtual int GetCellHeight(int collectionRow)
	{
		return 0;
	}


	protected GameObject CreateCellObject(string name, string whereLog)
	{
		return Helper.SpawnPooledPrefabObject("UI", name, whereLog);
	}

	protected void DestroyCellObject(GameObject obj)
	{
		Helper.DespawnPooledPrefabObject("UI", obj);
	}

	protected void UpdateUIState(int pageNumber)
	{
		bool _active = true;
		bool active = true;
		// Page 1 disables rewind and left, and the last page disables right and forward; with a
		// single page all four are disabled. The label reads, for example, 2/5.
		if(pageNumber == 1)
			_active = false;
		if(pageNumber == maxPage)
			active = false;
		rewindButton.isEnabled = _active;
		leftButton.isEnabled = _active;
		rightButton.isEnabled = active;
		forwardButton.isEnabled = active;
		label.text = string.Format("{0}/{1}", pageNumber, maxPage);
	}

	protected void Refresh()
	{
		// The grid object is turned off and on again and repositioned before the panel is
		// refreshed.
		grid.gameObject.SetActive(false);
		grid.gameObject.SetActive(true);
		grid.Reposition();

		panel.Refresh();
		panel.SetDirty();
	}

	protected void ClearPage()
	{
		// Returns every tracked cell to the UI pool and forgets it; cells never added to
		// activeCells are not returned.
		foreach(GameObject child in activeCells)
		{
			DestroyCellObject(child.gameObject);
		}
		activeCells.Clear();
	}

	protected void InitCellObject(GameObject cellObject, Transform gridTransform)
	{
		// Parents the cell under the grid with unit scale and zero local position, so the grid's
		// Reposition sets where it goes.
		cellObject.transform.parent = gridTransform;
		cellObject.transform.localScale = Vector3.one;
		cellObject.transform.localPosition = Vector3.zero;
	}
}
