/*
 * Tracks whether a UI panel and each scroll view have been refreshed, so that repeated update
 * calls reset and redraw each one at most once until it is marked ready again. UpdatePanel and
 * UpdateScrollView do the work and record it. RefreshReady clears that record so the next update
 * runs again. IsRefreshReady reports views that were marked ready and have not been refreshed
 * since.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

public class UIObjectsInitializer
{
    public bool RefreshPanel { get; set; }
    public Dictionary<UIScrollView, bool> RefreshedScrollViews { get; private set; }
    public Dictionary<UIScrollView, bool> RefreshReadyScrollViews { get; private set; }

    public UIObjectsInitializer()
    {
        Init();
    }

    public void Init()
    {
        RefreshPanel = false;
        RefreshedScrollViews = new Dictionary<UIScrollView, bool>();
        RefreshReadyScrollViews = new Dictionary<UIScrollView, bool>();
    }

    public void RefreshReady(UIPanel panel)
    {
        RefreshPanel = false;
    }

    public void RefreshReady(UIScrollView scrollView)
    {
        // Removing the view first lets the next non-forced UpdateScrollView run again, and TryAdd
        // keeps a repeated call from throwing.
        RefreshedScrollViews.Remove(scrollView);
        RefreshReadyScrollViews.TryAdd(scrollView, true);
    }

    public bool IsRefreshReady(UIScrollView scrollView)
    {
        return (RefreshReadyScrollViews.ContainsKey(scrollView) && !RefreshedScrollViews.ContainsKey(scrollView));
    }

    public void UpdatePanel(UIPanel panel)
    {
        if (!RefreshPanel)
        {
            panel.Refresh();
            panel.SetDirty();

            RefreshPanel = true;
        }
    }

    public void UpdateScrollView(UIScrollView scrollView, UIGrid grid = null, UIPanel panel = null, bool force = false)
    {
		if (scrollView == null) return;
		// Force skips both the already-refreshed check and the inactive-object check.
		if (!force)
		{
			if (RefreshedScrollViews.ContainsKey(scrollView)) return;
			if (scrollView == null) return;
			if (!scrollView.gameObject.activeSelf) return;
		}
		
        scrollView.ResetPosition();

        if (null != grid)
        {
            grid.Reposition();
        }

        // The scroll view's own panel takes priority, and the passed panel is used only when the
        // view has none.
        var _scrollViewPanel = scrollView.panel;
        if (null != _scrollViewPanel)
        {
            _scrollViewPanel.Refresh();
            _scrollViewPanel.SetDirty();
        }
        else if (null != panel)
        {
            panel.Refresh();
            panel.SetDirty();
        }

        RefreshedScrollViews.TryAdd(scrollView, true);
    }
}
