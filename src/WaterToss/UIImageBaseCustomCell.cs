/*
 * Image cell whose texture is loaded by subclasses: DownloadImage shows an indicator and marks the
 * cell as loading, and UpdateLoadedImage stores and shows the result in white.
 */
using UnityEngine;

namespace WaterToss
{
	public class UIImageBaseCustomCell : UIBaseCustomCell
	{
		public UITexture imageTexture;
		public GameObject imageIndicator;
		public Color originalColor = Color.white;
		
		protected bool isImageLoading = false;
		protected Texture2D downloadTexture = null;
		
		protected virtual void Awake()
		{
			this.imageTexture.color = this.originalColor;
		}
		
		protected virtual void DownloadImage()
		{
			if( IsReadyLoadImage() )
			{
				StartLoadImage();
			}
		}
		
		/// <summary>
		/// A load starts only when none is running and no texture is stored yet; once
		/// UpdateLoadedImage stores one, this stays false.
		/// </summary>
		protected virtual bool IsReadyLoadImage()
		{
			if( this.isImageLoading == true )
				return false;
			if( this.downloadTexture != null )
				return false;
			
			return true;
		}
		
		protected virtual void StartLoadImage()
		{
			this.isImageLoading = true;
			this.imageIndicator.SetActive( true );
		}
		
		protected virtual void OnDestroy()
		{
			if( this.downloadTexture != null )
			{
				this.downloadTexture = null;
			}
		}
		
		/// <summary>
		/// Shows a texture without storing it, so a later DownloadImage can still start a load.
		/// </summary>
		protected void SetTextureForce( Texture2D tex )
		{
			this.imageIndicator.SetActive( false );
			this.imageTexture.mainTexture = tex;
			this.imageTexture.color = Color.white;
			this.imageTexture.cachedGameObject.SetActive( true );
		}
		
		public void UpdateLoadedImage( Texture2D tex )
		{
			this.imageIndicator.SetActive( false );
			this.downloadTexture = tex;
			this.imageTexture.mainTexture = this.downloadTexture;
			this.imageTexture.color = Color.white;
			this.imageTexture.cachedGameObject.SetActive( true );
		}
	}
}
