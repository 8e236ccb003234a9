/// <summary>
/// Label that, after the normal anchor update, places itself just right of a label used as its left
/// anchor target. Its x becomes that label's x plus its printed width plus the anchor's absolute
/// offset, and it then snaps to pixels. Targets on the other three sides only log an error.
/// </summary>
public class UIELabel : UILabel
{
	protected override void OnAnchor()
	{
		base.OnAnchor();
		ResetAnchors();
		UpdateUIEAnchor();
		Invalidate(true);
	}

	private void UpdateUIEAnchor()
	{
		if (leftAnchor.target)
		{
			var tempLabel = leftAnchor.target.GetComponent<UILabel>();
			if (tempLabel != null)
			{
				var tempTransform = tempLabel.cachedTransform;
				var cachedTransform = this.cachedTransform;

				var composite = cachedTransform.localPosition;
				composite.x = tempTransform.localPosition.x + tempLabel.printedSize.x + leftAnchor.absolute;
				cachedTransform.localPosition = composite;

				MakePixelPerfect();
			}
		}

		if (bottomAnchor.target)
		{
            UnityEngine.Debug.LogError(this.name + " / UIEAnchor.OnAnchor().bottomAnchor is not implemented.");
		}

		if (rightAnchor.target)
		{
            UnityEngine.Debug.LogError(this.name + " / UIEAnchor.OnAnchor().rightAnchor is not implemented.");
		}

		if (topAnchor.target)
		{
            UnityEngine.Debug.LogError(this.name + " / UIEAnchor.OnAnchor().topAnchor is not implemented.");
		}
	}
}
