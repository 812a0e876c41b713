/*
 * Builds a vertically scrolling inset list in code: a bordered frame, a masked viewport holding a
 * content rect, and a themed scrollbar on the right, all wired into the ScrollRect that is
 * returned for the caller to fill. Positions use a top-left anchor and pivot, with y measured
 * downward from the parent's top.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProvisioningCache {
    static class CacheScrollList {
        internal const float RowWidth = 822f;
        /// <summary>
        /// With a top-left pivot and anchors, a downward y becomes a negative anchoredPosition;
        /// SetParent without world-position stays keeps these local values.
        /// </summary>
        static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height) {
            var o = new GameObject(name, typeof(RectTransform));
            var r = o.GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(width, height);
            return r;
        }
        /// <summary>
        /// Raycasts are off so decoration doesn't block clicks; Create turns them back on for the
        /// viewport, track and thumb.
        /// </summary>
        static Image Image(Transform parent, string name, float x, float y, float width, float height, Color color) {
            var image = Rect(parent, name, x, y, width, height).gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }
        /// <summary>
        /// height is the outer frame; the viewport's 6-unit insets leave height - 12 visible, and
        /// content is at least that tall. With height 300, content 200 becomes 288 and the
        /// scrollbar is disabled, while content 500 scrolls by 212.
        /// </summary>
        internal static ScrollRect Create(Transform parent, float y, float height, float contentHeight) {
            var outer = Image(parent, "Inset list border", 24f, y, RowWidth + 30f, height, new Color(.38f, .34f, .26f, .8f));
            Image(outer.transform, "Inset list", 1f, 1f, RowWidth + 28f, height - 2f, new Color(.055f, .06f, .05f, .98f));
            // A clear but raycast-enabled image lets wheel and drag input over empty space reach
            // the ScrollRect, and RectMask2D clips rows to the viewport.
            var viewportImage = Image(outer.transform, "Viewport", 6f, 6f, RowWidth, height - 12f, Color.clear);
            viewportImage.raycastTarget = true;
            viewportImage.gameObject.AddComponent<RectMask2D>();
            var content = Rect(viewportImage.transform, "Scrollable rows", 0f, 0f, RowWidth, Mathf.Max(height - 12f, contentHeight));
            // x 834 is the 6 inset plus RowWidth 822 plus a 6 gap, so the track ends at 846 inside
            // the 852-wide frame.
            var track = Image(outer.transform, "Scroll track", 834f, 8f, 12f, height - 16f, new Color(.18f, .19f, .16f));
            track.raycastTarget = true;
            // The thumb stretches to fill a sliding area inset 2 on each side; the Scrollbar sizes
            // and moves it through that area.
            var thumb = Image(Rect(track.transform, "Sliding area", 2f, 2f, 8f, height - 20f), "Scroll thumb", 0f, 0f, 8f, height - 20f, Color.white);
            thumb.rectTransform.anchorMin = Vector2.zero;
            thumb.rectTransform.anchorMax = Vector2.one;
            thumb.rectTransform.offsetMin = thumb.rectTransform.offsetMax = Vector2.zero;
            thumb.raycastTarget = true;
            var scrollbar = track.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = thumb.rectTransform;
            scrollbar.targetGraphic = thumb;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            var colors = scrollbar.colors;
            colors.normalColor = new Color(.58f, .48f, .32f);
            colors.highlightedColor = new Color(.94f, .73f, .36f);
            colors.pressedColor = new Color(1f, .81f, .45f);
            colors.selectedColor = new Color(.68f, .56f, .36f);
            colors.disabledColor = new Color(.38f, .35f, .27f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = .1f;
            scrollbar.colors = colors;
            // The scrollbar only responds when the content is taller than the visible viewport
            // height.
            scrollbar.interactable = contentHeight > height - 12f;
            var scroll = outer.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewportImage.rectTransform;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            // Clamped movement without inertia stops at the ends, and the high sensitivity makes
            // each wheel step move a large distance.
            scroll.scrollSensitivity = 630f;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            return scroll;
        }
    }
}
