using UnityEngine;

namespace IxraRio.Addons
{
    /// <summary>
    /// The Trash box's icon. The mod ships no art for it, so it is a blank placeholder sprite,
    /// made once in code.
    /// </summary>
    internal static class TrashIcon
    {
        private const int Size = 32;
        private static Sprite s_sprite;

        public static Sprite Sprite
        {
            get
            {
                if (s_sprite == null)
                {
                    var texture = new Texture2D(Size, Size);
                    texture.SetPixels(new Color[Size * Size]);
                    texture.Apply();
                    s_sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
                }
                return s_sprite;
            }
        }
    }
}
