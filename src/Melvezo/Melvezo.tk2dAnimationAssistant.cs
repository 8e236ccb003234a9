/*
 * Keeps the sibling tk2d sprite's color equal to the public Color field every frame, including in
 * edit mode. Any change to Color, such as from an animation, reaches the sprite. Start first
 * copies the sprite's current color into Color.
 */
using UnityEngine;

namespace Melvezo
{
    [ExecuteInEditMode]
    [AddComponentMenu("Melvezo/TK2D/Tk2DAnimationAssistant")]
    public class tk2dAnimationAssistant : MonoBehaviour
    {
        tk2dBaseSprite sprite;
        public Color Color = Color.white;

        private void Start()
        {
            sprite = GetComponent<tk2dBaseSprite>();
            if (sprite != null)
                Color = sprite.color;
        }

        void Update()
        {
            if (sprite == null)
                return;

            if (sprite.color != this.Color) {
                sprite.color = this.Color;
            }
        }
    }
}
