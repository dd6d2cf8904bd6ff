/*
 * Holds the phone UI's shared palette, size and timing constants, plus small helpers that derive
 * colours from them. Accent turns a crew colour into a foreground, fill and border trio. The
 * banner and toast helpers map each kind to a colour and an icon name, falling back to Text2 and
 * "alert". Hex, WithAlpha, Lighten and Darken return new Color values. UnitScale is the only
 * mutable state, written by SetContainerWidth.
 */
using UnityEngine;

namespace TheRegulars.Phone
{
    // Colour, size and timing tokens for the phone UI.
    internal static class Theme
    {
        /// <summary>
        /// Colours are written as 0xRRGGBB through Hex, with alpha 1.
        /// </summary>
        internal static readonly Color Bg = Hex(0x13151b);
        internal static readonly Color Card = Hex(0x1a1d25);
        internal static readonly Color Card2 = Hex(0x161920);
        internal static readonly Color Border = Hex(0x262a35);
        internal static readonly Color Text = Hex(0xe6e8ee);
        internal static readonly Color Text2 = Hex(0x8e96a6);
        internal static readonly Color Text3 = Hex(0x6b7280);
        internal static readonly Color Warn = Hex(0xfac775);
        internal static readonly Color Danger = Hex(0xf09595);
        internal static readonly Color Gold = Hex(0xe8c170); // default crew colour
        internal static readonly Color Raised = Hex(0x20242e);
        internal static readonly Color OnAccent = Hex(0x20180a);
        internal static readonly Color Popover = Hex(0x252a36);
        internal static readonly Color SwitchOff = Hex(0x2b303c);
        internal static readonly Color KnobOff = Hex(0xc9d0db);
        /// <summary>
        /// These overlay tints are built per channel with their own alpha. Clear is white at zero
        /// alpha, so lerping from it to HoverWash or PressWash changes only alpha.
        /// </summary>
        internal static readonly Color Track = new Color(1f, 1f, 1f, 0.08f);
        internal static readonly Color Shadow = new Color(0f, 0f, 0f, 0.45f);
        internal static readonly Color Clear = new Color(1f, 1f, 1f, 0f);
        internal static readonly Color HoverWash = new Color(1f, 1f, 1f, 0.05f);
        internal static readonly Color PressWash = new Color(1f, 1f, 1f, 0.09f);

        // Sizes are authored at a 360px content width (unit scale 1). SetContainerWidth()
        // records the scale of the real container; U() passes units through unscaled.
        internal static float UnitScale { get; private set; } = 1f;

        internal static void SetContainerWidth(float width)
        {
            // Widths of 1 or less fall back to scale 1; a 720px container gives 2 and a 180px one
            // gives 0.5.
            UnitScale = width > 1f ? width / 360f : 1f;
        }

        internal static float U(float units)
        {
            return units;
        }

        internal const float TitleSize = 22f;
        internal const float SheetTitleSize = 18f;
        internal const float CardTitleSize = 16f;
        internal const float BodySize = 15f;
        internal const float SmallSize = 13f;
        internal const float ChipTextSize = 12f;
        internal const float SectionLabelSize = 13f;
        internal const float SectionLabelSpacing = 4f;
        internal const float HeroCountdownSize = 34f;

        /// <summary>
        /// Integer radii, matching the int radius that Sprites.Rounded clamps to 1..64 and caches
        /// on.
        /// </summary>
        internal const int RadiusCard = 16;
        internal const int RadiusControl = 12;
        internal const int PagePadding = 16;
        internal const int CardPadding = 16;
        internal const float CardGap = 12f;
        internal const float RowHeight = 56f;
        internal const float TabBarHeight = 64f;
        internal const float TopBarHeight = 56f;
        internal const float ButtonHeight = 44f;
        internal const float ChipHeight = 26f;
        internal const float FilterChipHeight = 32f;
        internal const float ControlHeight = 40f;        // dropdown/stepper trigger height
        internal const float SettingRowMinHeight = 48f;
        internal const float FaceRingThickness = 3f;
        internal const float SpaceXs = 6f;
        internal const float SpaceSm = 8f;
        internal const float SpaceMd = 12f;
        internal const float SpaceLg = 16f;

        /// <summary>
        /// Mostly durations in seconds; Tween.Flash takes Flash as its default duration.
        /// </summary>
        internal const float PageSwitch = 0.16f;
        internal const float PageRise = 10f;
        internal const float SheetOpen = 0.20f;
        internal const float SheetClose = 0.16f;
        internal const float BackdropAlpha = 0.55f;
        internal const float ToastIn = 0.16f;
        internal const float ToastHold = 2.4f;
        internal const float ToastOut = 0.20f;
        internal const float ToastRise = 8f;
        internal const float SwitchSlide = 0.14f;
        internal const float Flash = 0.30f;
        internal const float ButtonFade = 0.08f;
        internal const float PressScale = 0.97f;
        internal const float PressTime = 0.09f;
        internal const float StepperFirstRepeat = 0.38f;
        internal const float StepperRepeat = 0.08f;
        internal const float StepperFastRepeat = 0.04f;
        internal const int StepperFastAfter = 12;        // repeats before speeding up
        internal const float ConfirmWindow = 3f;
        internal const float DropdownFade = 0.12f;
        internal const float CountTick = 0.25f;
        internal const float SheetSlide = 0.18f;
        internal const float NavPush = 0.18f;

        // Accent family derived from a crew colour: foreground, fill and border.
        internal static (Color Solid, Color fill, Color border) Accent(Color crew)
        {
            // Solid (the foreground) is 45% of the way to white, fill is the crew colour at 16% alpha, and border is
            // 65% of the way to Card.
            return (Color.Lerp(crew, Color.white, 0.45f), WithAlpha(crew, 0.16f), Color.Lerp(crew, Card, 0.65f));
        }

        /// <summary>
        /// Expression-bodied, so each access recomputes the trio from Gold rather than storing it.
        /// </summary>
        internal static (Color Solid, Color fill, Color border) DefaultAccent => Accent(Gold);

        // Body-text colour for an in-app banner, keyed by its kind.
        internal static Color BannerColor(BannerKind kind)
        {
            // Success reuses the default accent's foreground; Info and any unlisted kind use
            // Text2.
            return kind switch
            {
                BannerKind.Warn => Warn,
                BannerKind.Danger => Danger,
                BannerKind.Success => DefaultAccent.Solid,
                _ => Text2,
            };
        }

        internal static string BannerIcon(BannerKind kind)
        {
            // Warn, Danger and any unlisted kind all map to "alert".
            return kind switch
            {
                BannerKind.Info => "info",
                BannerKind.Success => "check",
                _ => "alert",
            };
        }

        internal static Color ToastColor(ToastKind kind)
        {
            // Mirrors BannerColor for toasts; Info and unlisted kinds fall back to Text2.
            return kind switch
            {
                ToastKind.Success => DefaultAccent.Solid,
                ToastKind.Warn => Warn,
                ToastKind.Error => Danger,
                _ => Text2,
            };
        }

        internal static string ToastIcon(ToastKind kind)
        {
            // Warn, Error and any unlisted kind share "alert".
            return kind switch
            {
                ToastKind.Info => "info",
                ToastKind.Success => "check",
                _ => "alert",
            };
        }

        internal static Color Hex(int rgb, float alpha = 1f)
        {
            // Each byte is shifted out, masked and divided by 255; 0xff8000 gives (1, 128/255 ≈
            // 0.502, 0).
            return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, alpha);
        }

        internal static Color WithAlpha(Color c, float alpha)
        {
            // Keeps RGB and replaces alpha outright rather than multiplying it.
            return new Color(c.r, c.g, c.b, alpha);
        }

        internal static Color Lighten(Color c, float amount)
        {
            // Moves each channel amount of the way toward 1 and keeps alpha; 0.5 lightened by 0.2
            // gives 0.6.
            return new Color(c.r + (1f - c.r) * amount, c.g + (1f - c.g) * amount, c.b + (1f - c.b) * amount, c.a);
        }

        internal static Color Darken(Color c, float amount)
        {
            // Scales each channel toward 0 and keeps alpha; 0.5 darkened by 0.2 gives 0.4.
            return new Color(c.r * (1f - amount), c.g * (1f - amount), c.b * (1f - amount), c.a);
        }
    }
}
