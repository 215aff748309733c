/*
 * Draws small menu icons into 48x48 RGBA textures at runtime and hands them out as Unity sprites.
 * Tier lookups match a free-form tier string case-insensitively by substring and return an icon or
 * one of two colour palettes. Each public icon getter passes a cache key and a drawing lambda to
 * GetOrCreate. GetOrCreate clears a new texture, runs the lambda, uploads the pixels and stores
 * the sprite in a static dictionary that every getter shares. Later shapes overwrite earlier ones,
 * so the draw order inside each lambda decides what ends up on top.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RankedPeak.Ui.Menu
{
    public static class RankedMenuIcons
    {
        /// <summary>
        /// Keyed by icon name. A cached sprite that Unity has destroyed compares equal to null
        /// through Unity's overloaded operator, so GetOrCreate draws it again instead of returning
        /// it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new();
        /// <summary>
        /// Shared fill for the utility icons (target, stopwatch, swords, compass, gear). Its alpha
        /// of 0.95 is written directly by the solid-fill paths, so those icons are slightly
        /// translucent.
        /// </summary>
        private static readonly Color IconColor = new(0.24f, 0.15f, 0.08f, 0.95f);
        /// <summary>
        /// Used only by the crown.
        /// </summary>
        private static readonly Color GoldColor = new(1f, 0.88f, 0.35f, 1f);

        /// <summary>
        /// The checks run in a fixed order and the first match wins, so "Sherpa Climber" gets the
        /// climber icon because "climber" is tested before "sherpa". Null, empty and unrecognised
        /// tiers all fall back to the crown.
        /// </summary>
        public static Sprite GetTierIcon(string tier)
        {
            if (string.IsNullOrEmpty(tier)) return GetCrownIcon();
            string low = tier.Trim().ToLowerInvariant();
            if (low.Contains("scout")) return GetScoutIcon();
            if (low.Contains("hiker")) return GetHikerIcon();
            if (low.Contains("climber")) return GetClimberIcon();
            if (low.Contains("alpinist")) return GetAlpinistIcon();
            if (low.Contains("sherpa")) return GetSherpaIcon();
            return GetCrownIcon();
        }

        /// <summary>
        /// Uses the same check order as GetTierIcon, so a tier string always gets the icon and
        /// colour of the same tier. Each colour equals the fill used inside that tier's icon, for
        /// example scout (0.65, 0.88, 0.35), so change both places together.
        /// </summary>
        public static Color GetTierColor(string tier)
        {
            if (string.IsNullOrEmpty(tier)) return new Color(1f, 0.89f, 0.45f, 1f);
            string low = tier.Trim().ToLowerInvariant();
            if (low.Contains("scout")) return new Color(0.65f, 0.88f, 0.35f, 1f);
            if (low.Contains("hiker")) return new Color(0.88f, 0.58f, 0.30f, 1f);
            if (low.Contains("climber")) return new Color(0.85f, 0.88f, 0.92f, 1f);
            if (low.Contains("alpinist")) return new Color(1f, 0.85f, 0.20f, 1f);
            if (low.Contains("sherpa")) return new Color(0.20f, 0.90f, 1f, 1f);
            return new Color(1f, 0.89f, 0.45f, 1f);
        }

        /// <summary>
        /// Darker counterparts of GetTierColor for light backgrounds, tested in the same order.
        /// </summary>
        public static Color GetTierColorOnLight(string tier)
        {
            if (string.IsNullOrEmpty(tier)) return new Color(0.62f, 0.45f, 0.05f, 1f);
            string low = tier.Trim().ToLowerInvariant();
            if (low.Contains("scout")) return new Color(0.33f, 0.53f, 0.12f, 1f);
            if (low.Contains("hiker")) return new Color(0.65f, 0.36f, 0.10f, 1f);
            if (low.Contains("climber")) return new Color(0.42f, 0.47f, 0.53f, 1f);
            if (low.Contains("alpinist")) return new Color(0.72f, 0.52f, 0.02f, 1f);
            if (low.Contains("sherpa")) return new Color(0.05f, 0.48f, 0.62f, 1f);
            return new Color(0.62f, 0.31f, 0.06f, 1f);
        }

        /// <summary>
        /// Texture y grows upward, so the two rectangles form the band at the bottom. Three spikes
        /// rise from the band at y 18, each capped by a ball; the middle spike peaks at 42 against
        /// 36 for the outer two.
        /// </summary>
        public static Sprite GetCrownIcon()
        {
            return GetOrCreate("Crown", 48, (tex) =>
            {
                DrawFilledRect(tex, 10, 8, 28, 6, GoldColor);
                DrawFilledRect(tex, 8, 14, 32, 4, GoldColor);
                DrawFilledTriangle(tex, new Vector2(8, 18), new Vector2(14, 18), new Vector2(10, 36), GoldColor);
                DrawFilledTriangle(tex, new Vector2(20, 18), new Vector2(28, 18), new Vector2(24, 42), GoldColor);
                DrawFilledTriangle(tex, new Vector2(34, 18), new Vector2(40, 18), new Vector2(38, 36), GoldColor);
                DrawFilledCircle(tex, 10, 37, 3f, GoldColor);
                DrawFilledCircle(tex, 24, 43, 3.5f, GoldColor);
                DrawFilledCircle(tex, 38, 37, 3f, GoldColor);
            });
        }

        /// <summary>
        /// Ring, two-triangle needle and hub in the tier colour. The geometry matches
        /// GetCompassIcon, but the separate key caches it as its own sprite.
        /// </summary>
        public static Sprite GetScoutIcon()
        {
            return GetOrCreate("Tier_Scout", 48, (tex) =>
            {
                Color c = new Color(0.65f, 0.88f, 0.35f, 1f);
                DrawCircleOutline(tex, 24, 24, 18f, 3.5f, c);
                DrawFilledTriangle(tex, new Vector2(20, 24), new Vector2(28, 24), new Vector2(24, 40), c);
                DrawFilledTriangle(tex, new Vector2(20, 24), new Vector2(28, 24), new Vector2(24, 8), c);
                DrawFilledCircle(tex, 24, 24, 4f, c);
            });
        }

        /// <summary>
        /// Two overlapping peaks standing on a base strip, with the right peak taller (42 against
        /// 36).
        /// </summary>
        public static Sprite GetHikerIcon()
        {
            return GetOrCreate("Tier_Hiker", 48, (tex) =>
            {
                Color c = new Color(0.88f, 0.58f, 0.30f, 1f);
                DrawFilledTriangle(tex, new Vector2(6, 12), new Vector2(26, 12), new Vector2(16, 36), c);
                DrawFilledTriangle(tex, new Vector2(18, 12), new Vector2(42, 12), new Vector2(30, 42), c);
                DrawFilledRect(tex, 6, 8, 36, 4, c);
            });
        }

        /// <summary>
        /// Hollow rounded frame spanning x 12..35 and y 8..39, plus a small filled bar near its
        /// right edge.
        /// </summary>
        public static Sprite GetClimberIcon()
        {
            return GetOrCreate("Tier_Climber", 48, (tex) =>
            {
                Color c = new Color(0.85f, 0.88f, 0.92f, 1f);
                DrawRoundedRect(tex, 12, 8, 24, 32, 10, c, 4f);
                DrawFilledRect(tex, 30, 18, 5, 12, c);
            });
        }

        /// <summary>
        /// One wide peak with its apex at y 38; a dot of radius 4 centred at y 42 sits just on top
        /// of it.
        /// </summary>
        public static Sprite GetAlpinistIcon()
        {
            return GetOrCreate("Tier_Alpinist", 48, (tex) =>
            {
                Color c = new Color(1f, 0.85f, 0.20f, 1f);
                DrawFilledTriangle(tex, new Vector2(8, 10), new Vector2(40, 10), new Vector2(24, 38), c);
                DrawFilledCircle(tex, 24, 42, 4f, c);
            });
        }

        /// <summary>
        /// Three peaks with overlapping bases; the middle one is tallest.
        /// </summary>
        public static Sprite GetSherpaIcon()
        {
            return GetOrCreate("Tier_Sherpa", 48, (tex) =>
            {
                Color c = new Color(0.20f, 0.90f, 1f, 1f);
                DrawFilledTriangle(tex, new Vector2(4, 10), new Vector2(22, 10), new Vector2(13, 32), c);
                DrawFilledTriangle(tex, new Vector2(14, 10), new Vector2(34, 10), new Vector2(24, 42), c);
                DrawFilledTriangle(tex, new Vector2(26, 10), new Vector2(44, 10), new Vector2(35, 32), c);
            });
        }

        /// <summary>
        /// Outer ring band 18..22 from the centre, inner ring, bull's-eye, and four ticks. The
        /// ticks cover y 2..9 and 38..45 (and the same x ranges), so they cross the outer ring and
        /// stick out past it.
        /// </summary>
        public static Sprite GetTargetIcon()
        {
            return GetOrCreate("Target", 48, (tex) =>
            {
                DrawCircleOutline(tex, 24, 24, 20f, 4f, IconColor);
                DrawCircleOutline(tex, 24, 24, 12f, 3f, IconColor);
                DrawFilledCircle(tex, 24, 24, 5f, IconColor);
                DrawFilledRect(tex, 22, 2, 4, 8, IconColor);
                DrawFilledRect(tex, 22, 38, 4, 8, IconColor);
                DrawFilledRect(tex, 2, 22, 8, 4, IconColor);
                DrawFilledRect(tex, 38, 22, 8, 4, IconColor);
            });
        }

        /// <summary>
        /// The dial is centred at y 22 rather than 24 to leave room above it for the button (y
        /// 40..46). The hands start at the hub: one goes straight up to y 32, the other goes to
        /// (31, 27).
        /// </summary>
        public static Sprite GetStopwatchIcon()
        {
            return GetOrCreate("Stopwatch", 48, (tex) =>
            {
                DrawCircleOutline(tex, 24, 22, 18f, 4f, IconColor);
                DrawFilledRect(tex, 21, 40, 6, 6, IconColor);
                DrawFilledRect(tex, 18, 44, 12, 3, IconColor);
                DrawFilledCircle(tex, 24, 22, 4f, IconColor);
                DrawLine(tex, new Vector2(24, 22), new Vector2(24, 32), 3f, IconColor);
                DrawLine(tex, new Vector2(24, 22), new Vector2(31, 27), 3f, IconColor);
            });
        }

        /// <summary>
        /// Two diagonal blades cross at the centre, with a short crossguard stroke on each. The
        /// dots mark the lower ends, because y = 10 is near the bottom.
        /// </summary>
        public static Sprite GetDuelSwordsIcon()
        {
            return GetOrCreate("DuelSwords", 48, (tex) =>
            {
                DrawLine(tex, new Vector2(10, 10), new Vector2(38, 38), 3.5f, IconColor);
                DrawLine(tex, new Vector2(38, 10), new Vector2(10, 38), 3.5f, IconColor);
                DrawLine(tex, new Vector2(12, 22), new Vector2(22, 12), 3f, IconColor);
                DrawLine(tex, new Vector2(26, 12), new Vector2(36, 22), 3f, IconColor);
                DrawFilledCircle(tex, 10, 10, 3f, IconColor);
                DrawFilledCircle(tex, 38, 10, 3f, IconColor);
            });
        }

        public static Sprite GetCompassIcon()
        {
            return GetOrCreate("Compass", 48, (tex) =>
            {
                DrawCircleOutline(tex, 24, 24, 18f, 3.5f, IconColor);
                DrawFilledTriangle(tex, new Vector2(20, 24), new Vector2(28, 24), new Vector2(24, 40), IconColor);
                DrawFilledTriangle(tex, new Vector2(20, 24), new Vector2(28, 24), new Vector2(24, 8), IconColor);
                DrawFilledCircle(tex, 24, 24, 4f, IconColor);
            });
        }

        /// <summary>
        /// Eight teeth at 45 degree steps, each a 6-pixel-thick line from radius 12 to radius 20;
        /// for example, i = 2 gives a tooth from (24, 36) to (24, 44). The ring (band 11..17) then
        /// covers the inner ends of the teeth, and a hub fills the centre.
        /// </summary>
        public static Sprite GetGearIcon()
        {
            return GetOrCreate("Gear", 48, (tex) =>
            {
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f;
                    Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    DrawLine(tex, new Vector2(24f + dir.x * 12f, 24f + dir.y * 12f), new Vector2(24f + dir.x * 20f, 24f + dir.y * 20f), 6f, IconColor);
                }
                DrawCircleOutline(tex, 24, 24, 14f, 6f, IconColor);
                DrawFilledCircle(tex, 24, 24, 4.5f, IconColor);
            });
        }

        /// <summary>
        /// The size matters only on the first call for a key; later calls with the same key return
        /// the cached sprite at whatever size it was made. The pixel loop below sets every pixel
        /// fully transparent before any shape is drawn, so untouched areas stay see-through.
        /// </summary>
        private static Sprite GetOrCreate(string key, int size, Action<Texture2D> drawAction)
        {
            if (Cache.TryGetValue(key, out Sprite cachedSprite) && cachedSprite != null) return cachedSprite;

            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    tex.SetPixel(x, y, Color.clear);

            // If drawing throws, only a warning is logged. The partly drawn texture still becomes
            // the cached sprite and is not retried.
            try
            {
                drawAction(tex);
            }
            catch (Exception ex)
            {
                RankedLog.Warning($"[RankedMenuIcons] Fehler beim Zeichnen von '{key}': {ex.Message}");
            }
            
            // Uploads the SetPixel changes to the GPU; until this runs, the sprite would not show
            // what was drawn.
            tex.Apply();

            // Pivot at the centre and 100 pixels per unit, so a 48-pixel icon is 0.48 world units
            // wide.
            Sprite createdSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            Cache[key] = createdSprite;
            return createdSprite;
        }

        /// <summary>
        /// The bounding box is padded by one pixel for the soft edge and clamped to the texture.
        /// Pixels within the radius are overwritten outright. Pixels up to one pixel beyond it get
        /// alpha that falls off linearly and are blended over what is already there; with radius 3,
        /// a pixel at distance 3.25 gets 0.75 times the colour's alpha.
        /// </summary>
        private static void DrawFilledCircle(Texture2D tex, float cx, float cy, float radius, Color color)
        {
            int minX = Mathf.Max(0, (int)(cx - radius - 1));
            int maxX = Mathf.Min(tex.width - 1, (int)(cx + radius + 1));
            int minY = Mathf.Max(0, (int)(cy - radius - 1));
            int maxY = Mathf.Min(tex.height - 1, (int)(cy + radius + 1));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (dist <= radius)
                    {
                        tex.SetPixel(x, y, color);
                    }
                    else if (dist <= radius + 1)
                    {
                        float alpha = (radius + 1 - dist) * color.a;
                        Color c = new Color(color.r, color.g, color.b, alpha);
                        BlendPixel(tex, x, y, c);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a hard-edged band centred on the radius; with radius 18 and thickness 3.5, pixels
        /// 16.25..19.75 from the centre are overwritten.
        /// </summary>
        private static void DrawCircleOutline(Texture2D tex, float cx, float cy, float radius, float thickness, Color color)
        {
            int minX = Mathf.Max(0, (int)(cx - radius - thickness));
            int maxX = Mathf.Min(tex.width - 1, (int)(cx + radius + thickness));
            int minY = Mathf.Max(0, (int)(cy - radius - thickness));
            int maxY = Mathf.Min(tex.height - 1, (int)(cy + radius + thickness));

            float rInner = radius - thickness / 2f;
            float rOuter = radius + thickness / 2f;

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (dist >= rInner && dist <= rOuter)
                    {
                        tex.SetPixel(x, y, color);
                    }
                }
            }
        }

        /// <summary>
        /// (x, y) is the bottom-left corner. The loop conditions stop at the texture's top and
        /// right edges, and the per-pixel check skips negative coordinates.
        /// </summary>
        private static void DrawFilledRect(Texture2D tex, int x, int y, int width, int height, Color color)
        {
            for (int j = y; j < y + height && j < tex.height; j++)
            {
                for (int i = x; i < x + width && i < tex.width; i++)
                {
                    if (i >= 0 && j >= 0) tex.SetPixel(i, j, color);
                }
            }
        }

        /// <summary>
        /// Draws only a border. Clamping each pixel into the inner rectangle (shrunk by r) gives
        /// its nearest core point, and a distance above r means the pixel lies outside a rounded
        /// corner. A pixel is kept if it is near the curve or within borderThickness of a straight
        /// side. For the climber frame, the core is x 22..25 and y 18..29: (12, 8) is 14.1 away and
        /// is cut off, while (24, 24) is kept clear, leaving the inside hollow.
        /// </summary>
        private static void DrawRoundedRect(Texture2D tex, int x, int y, int width, int height, int r, Color color, float borderThickness)
        {
            for (int j = y; j < y + height && j < tex.height; j++)
            {
                for (int i = x; i < x + width && i < tex.width; i++)
                {
                    int rectX = Mathf.Clamp(i, x + r, x + width - 1 - r);
                    int rectY = Mathf.Clamp(j, y + r, y + height - 1 - r);
                    float dist = Mathf.Sqrt((i - rectX) * (i - rectX) + (j - rectY) * (j - rectY));
                    if (dist <= r)
                    {
                        if (dist >= r - borderThickness || i < x + borderThickness || i >= x + width - borderThickness || j < y + borderThickness || j >= y + height - borderThickness)
                        {
                            tex.SetPixel(i, j, color);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tests the integer corner of every pixel in the truncated, clamped bounding box of the
        /// triangle. Edges are hard and count as inside.
        /// </summary>
        private static void DrawFilledTriangle(Texture2D tex, Vector2 p1, Vector2 p2, Vector2 p3, Color color)
        {
            int minX = Mathf.Max(0, (int)Mathf.Min(p1.x, Mathf.Min(p2.x, p3.x)));
            int maxX = Mathf.Min(tex.width - 1, (int)Mathf.Max(p1.x, Mathf.Max(p2.x, p3.x)));
            int minY = Mathf.Max(0, (int)Mathf.Min(p1.y, Mathf.Min(p2.y, p3.y)));
            int maxY = Mathf.Min(tex.height - 1, (int)Mathf.Max(p1.y, Mathf.Max(p2.y, p3.y)));

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    if (PointInTriangle(new Vector2(x, y), p1, p2, p3))
                    {
                        tex.SetPixel(x, y, color);
                    }
                }
            }
        }

        /// <summary>
        /// Stamps circles of diameter thickness along the segment, about two per pixel of length,
        /// so they overlap into a solid stroke. A length of 10 gives steps 21 and 22 stamps; a
        /// zero-length line still gets two stamps at one point, which draws a dot.
        /// </summary>
        private static void DrawLine(Texture2D tex, Vector2 p1, Vector2 p2, float thickness, Color color)
        {
            int steps = (int)(Vector2.Distance(p1, p2) * 2) + 1;
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                Vector2 p = Vector2.Lerp(p1, p2, t);
                DrawFilledCircle(tex, p.x, p.y, thickness / 2f, color);
            }
        }

        /// <summary>
        /// Inside means the three edge tests never have both signs (zeros are ignored). This
        /// accepts either winding order and includes points lying on an edge.
        /// </summary>
        private static bool PointInTriangle(Vector2 pt, Vector2 v1, Vector2 v2, Vector2 v3)
        {
            float d1 = Sign(pt, v1, v2);
            float d2 = Sign(pt, v2, v3);
            float d3 = Sign(pt, v3, v1);
            bool hasNeg = (d1 < 0) || (d2 < 0) || (d3 < 0);
            bool hasPos = (d1 > 0) || (d2 > 0) || (d3 > 0);
            return !(hasNeg && hasPos);
        }

        /// <summary>
        /// Twice the signed area of the triangle: positive when p1 is on one side of the line
        /// through p2 and p3, negative on the other side, zero on the line.
        /// </summary>
        private static float Sign(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
        }

        /// <summary>
        /// Straight-alpha "over" compositing. Alpha is src + dst * (1 - src), and each channel is
        /// the alpha-weighted sum divided by that result; a half-alpha colour over a clear pixel
        /// stays the same colour with alpha 0.5. When the combined alpha is 0.001 or less, the
        /// pixel is left as it is to avoid dividing by almost zero.
        /// </summary>
        private static void BlendPixel(Texture2D tex, int x, int y, Color color)
        {
            Color existing = tex.GetPixel(x, y);
            float alpha = color.a + existing.a * (1f - color.a);
            if (alpha > 0.001f)
            {
                float r = (color.r * color.a + existing.r * existing.a * (1f - color.a)) / alpha;
                float g = (color.g * color.a + existing.g * existing.a * (1f - color.a)) / alpha;
                float b = (color.b * color.a + existing.b * existing.a * (1f - color.a)) / alpha;
                tex.SetPixel(x, y, new Color(r, g, b, alpha));
            }
        }
    }
}
