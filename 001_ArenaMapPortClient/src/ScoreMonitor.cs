/*
 * Maps an arena type to one of three stock score-monitor faces and describes each face as a fixed
 * array of elements whose rects are fractions (0..1) of their parent, or of a 1930x1163 canvas
 * when they have none. The element arrays are built once in static readonly fields from the Fill,
 * Picture, Text, Toggles and Group factories, and ElementsOf hands out those cached arrays.
 * TryFind and TryResolve turn a role into an absolute canvas rect by walking its parent chain.
 * SpritesOf collects the artwork a face needs. The remaining helpers do the layout math for the
 * timer row, toggle dots, sprite fitting and team colours.
 */
using System;
using System.Collections.Generic;
using ArenaMapPort.Shared;

namespace ArenaMapPort.Client
{
    /// <summary>The stock face a score monitor shows for its arena type.</summary>
    internal enum ScoreMonitorFace
    {
        /// <summary>
        /// Unmapped arena types land here, and this face has no elements.
        /// </summary>
        None = 0,
        Timer,
        Score,
        Alive
    }

    /// <summary>Semantic owners for the elements of a score monitor face.</summary>
    internal enum ScoreMonitorRole
    {
        /// <summary>
        /// Also used as the "no parent" marker, so an element with this parent is placed directly
        /// on the canvas.
        /// </summary>
        None = 0,
        Ground,
        Vignette,
        TeamBlockA,
        TeamBlockB,
        Minutes,
        Colon,
        Seconds,
        TimerGlow,
        ScoreA,
        ScoreB,
        IconGlow,
        IconBack,
        Icon,
        TogglesA,
        TogglesB,
        TimerRow,
    }

    /// <summary>
    /// Only the two team block fills carry A or B; every other element uses None.
    /// </summary>
    internal enum ScoreMonitorTeam
    {
        None = 0,
        A,
        B
    }

    internal enum ScoreMonitorAlign
    {
        Left = 0,
        Center,
        Right
    }

    /// <summary>
    /// Group elements draw nothing themselves and only give their children a rect to be fractions
    /// of.
    /// </summary>
    internal enum ScoreMonitorElementKind
    {
        Group = 0,
        Fill,
        Sprite,
        Text,
        Toggles
    }

    /// <summary>Authored artwork slots for each face.</summary>
    internal static class ScoreMonitorLayout
    {
        /// <summary>
        /// TryResolve resolves root rects against this size, so changing it rescales every resolved
        /// rect and the timer column split.
        /// </summary>
        internal const float CanvasWidth = 1930f;
        internal const float CanvasHeight = 1163f;

        /// <summary>
        /// TryGetSprite matches these names exactly, and the Sprites table must hold an entry for
        /// each one.
        /// </summary>
        internal const string SpriteBackground = "Arena_Scoreboard_AllBoards_Background";
        internal const string SpriteTimerGlow = "Arena_Scoreboard_Timer_Glow_White";
        internal const string SpriteVignette = "Arena_Scoreboard_AllBoards_Vignette";
        internal const string SpriteIconGlow = "Arena_Scoreboard_AllBoards_Icon_Glow";
        internal const string SpriteIconBack = "Arena_Scoreboard_AllBoards_Icon_Background";
        internal const string SpriteScoreIcon = "Arena_Scoreboard_Score_Icon_Scull";
        internal const string SpriteAliveIcon = "Arena_Scoreboard_Status_Icon_Scull";
        internal const string SpriteToggleOn = "Arena_Scoreboard_Status_Toggle_On";
        internal const string SpriteToggleOff = "Arena_Scoreboard_Status_Toggle_Off";

        internal const float BlockAlpha = 0.4902f;

        // Text auto-sizes inside [0.2, 580].
        internal const float TextMinSize = 0.2f;
        internal const float TextMaxSize = 580f;
        /// <summary>
        /// Fraction of the canvas taken by the timer row group; BuildTimer also uses its width
        /// (0.84 x 1930 = 1621.2) to split the row into columns.
        /// </summary>
        internal const float TimerRowMinX = 0.08f;
        internal const float TimerRowMinY = 0.2f;
        internal const float TimerRowMaxX = 0.92f;
        internal const float TimerRowMaxY = 0.8f;

        // The timer row's three cells size to their own text: digits get 680 preferred
        // units, the colon 150, and row slack is shared 10:10:1.
        internal const float TimerDigitsPreferred = 680f;
        internal const float TimerColonPreferred = 150f;
        internal const float TimerDigitsFlexible = 10f;
        internal const float TimerColonFlexible = 1f;

        /// <summary>
        /// Upper bound for one toggle dot's size, used by ToggleSize whatever the column's size.
        /// </summary>
        internal const float ToggleCell = 200f;

        /// <summary>
        /// Arena types 1 and 6 share the score face; any type not listed, including negative ones,
        /// gives None.
        /// </summary>
        internal static ScoreMonitorFace FaceOf(int arenaType)
        {
            switch (arenaType)
            {
                case 0:
                    return ScoreMonitorFace.Timer;
                case 1:
                case 6:
                    return ScoreMonitorFace.Score;
                case 2:
                    return ScoreMonitorFace.Alive;
                default:
                    return ScoreMonitorFace.None;
            }
        }

        internal static string FaceName(ScoreMonitorFace face)
        {
            switch (face)
            {
                case ScoreMonitorFace.Timer: return "timer";
                case ScoreMonitorFace.Score: return "score";
                case ScoreMonitorFace.Alive: return "alive";
                default: return "none";
            }
        }

        /// <summary>
        /// Linear search with exact string comparison, so a null or differently cased name returns
        /// false and a default sprite.
        /// </summary>
        internal static bool TryGetSprite(string name, out ScoreMonitorSprite sprite)
        {
            foreach (var candidate in Sprites)
            {
                if (candidate.Name != name) continue;
                sprite = candidate;
                return true;
            }
            sprite = default(ScoreMonitorSprite);
            return false;
        }

        /// <summary>RGB block colour as 0xRRGGBB; negative/out of range yields the arena default.</summary>
        internal static ScoreMonitorColor TeamColor(int rgb, bool sideA)
        {
            // Out-of-range input picks the side's stock colour. Example: 0xFF8000 gives r = 1, g =
            // 128/255 ≈ 0.502, b = 0, with the shared block alpha.
            if (rgb < 0 || rgb > 0xFFFFFF) return sideA ? ArenaRed : ArenaBlue;
            return new ScoreMonitorColor(
                ((rgb >> 16) & 0xFF) / 255f,
                ((rgb >> 8) & 0xFF) / 255f,
                (rgb & 0xFF) / 255f,
                BlockAlpha);
        }

        /// <summary>
        /// Natural widths of the three fitted row cells — <c>minutes</c> and <c>seconds</c>
        /// (identical digit glyphs) and <c>colon</c> — that together span <c>rowWidth</c>.
        /// Wider rows share the slack 10:10:1; narrower rows scale every cell down uniformly.
        /// </summary>
        internal static void TimerColumns(float rowWidth, out float minutes, out float colon, out float seconds)
        {
            // Preferred total is 680 + 150 + 680 = 1510.
            float preferred = TimerDigitsPreferred + TimerColonPreferred + TimerDigitsPreferred;
            float slack = rowWidth - preferred;
            // A row narrower than 1510 shrinks all three cells by the same factor. For example,
            // 755 gives a scale of 0.5 and cells of 340, 75 and 340.
            if (slack < 0f)
            {
                float scale = rowWidth / preferred;
                minutes = TimerDigitsPreferred * scale;
                colon = TimerColonPreferred * scale;
                seconds = TimerDigitsPreferred * scale;
                return;
            }
            // Slack is split over 10 + 10 + 1 = 21 shares. For the stock row of 1621.2, slack is
            // 111.2, so the digits get 680 + 52.95 = 732.95 and the colon 150 + 5.30 = 155.30.
            minutes = TimerDigitsPreferred + slack * TimerDigitsFlexible /
                (2f * TimerDigitsFlexible + TimerColonFlexible);
            colon = TimerColonPreferred + slack * TimerColonFlexible /
                (2f * TimerDigitsFlexible + TimerColonFlexible);
            // Both digit cells use the same weights, so seconds always equals minutes and the
            // colon stays centred.
            seconds = minutes;
        }

        /// <summary>
        /// Size of each toggle dot: as large as possible within the 200x200 authored cell
        /// while <c>count</c> dots fit the column's rect.
        /// </summary>
        internal static float ToggleSize(int count, float width, float height)
        {
            // A zero or negative count is sized as a single dot.
            if (count <= 0) return Math.Min(ToggleCell, Math.Min(width, height));
            return Math.Min(ToggleCell, Math.Min(width, height / count));
        }

        /// <summary>
        /// Rect-local centre offset of dot <c>index</c> (0 = top) along the column, centred
        /// for any count.
        /// </summary>
        internal static float ToggleCenterOffset(int index, int count, float size)
        {
            // The offset is measured from the column centre in steps of one dot size. With 5 dots
            // of 200, index 0 is 400, index 2 is 0 and index 4 is -400.
            return ((count - 1) * 0.5f - index) * size;
        }

        /// <summary>
        /// Fills have no parent and no sprite; team fills get their tint replaced per side through
        /// the team tag.
        /// </summary>
        private static ScoreMonitorElement Fill(
            ScoreMonitorRole role,
            float minX,
            float minY,
            float maxX,
            float maxY,
            ScoreMonitorColor tint,
            ScoreMonitorTeam team = ScoreMonitorTeam.None)
        {
            return new ScoreMonitorElement(
                role,
                ScoreMonitorRole.None,
                ScoreMonitorElementKind.Fill,
                minX,
                minY,
                maxX,
                maxY,
                null,
                false,
                false,
                tint,
                team,
                ScoreMonitorAlign.Center,
                0f,
                0f,
                false);
        }

        /// <summary>
        /// Sprite elements carry no team, so their tint is fixed by the layout.
        /// </summary>
        private static ScoreMonitorElement Picture(
            ScoreMonitorRole role,
            ScoreMonitorRole parent,
            float minX,
            float minY,
            float maxX,
            float maxY,
            string sprite,
            ScoreMonitorColor tint,
            bool preserveAspect = false,
            bool sliced = false)
        {
            return new ScoreMonitorElement(
                role,
                parent,
                ScoreMonitorElementKind.Sprite,
                minX,
                minY,
                maxX,
                maxY,
                sprite,
                preserveAspect,
                sliced,
                tint,
                ScoreMonitorTeam.None,
                ScoreMonitorAlign.Center,
                0f,
                0f,
                false);
        }

        private static ScoreMonitorElement Text(
            ScoreMonitorRole role,
            ScoreMonitorRole parent,
            float minX,
            float minY,
            float maxX,
            float maxY,
            ScoreMonitorColor tint,
            ScoreMonitorAlign align,
            float characterSpacing,
            float lineSpacing,
            bool ellipsis)
        {
            return new ScoreMonitorElement(
                role,
                parent,
                ScoreMonitorElementKind.Text,
                minX,
                minY,
                maxX,
                maxY,
                null,
                false,
                false,
                tint,
                ScoreMonitorTeam.None,
                align,
                characterSpacing,
                lineSpacing,
                ellipsis);
        }

        /// <summary>
        /// The element holds no sprite name; the dot artwork comes from SpriteToggleOn and
        /// SpriteToggleOff, which is why SpritesOf adds both by hand.
        /// </summary>
        private static ScoreMonitorElement Toggles(
            ScoreMonitorRole role,
            float minX,
            float minY,
            float maxX,
            float maxY)
        {
            return new ScoreMonitorElement(
                role,
                ScoreMonitorRole.None,
                ScoreMonitorElementKind.Toggles,
                minX,
                minY,
                maxX,
                maxY,
                null,
                false,
                false,
                White,
                ScoreMonitorTeam.None,
                ScoreMonitorAlign.Center,
                0f,
                0f,
                false);
        }

        private static ScoreMonitorElement Group(
            ScoreMonitorRole role,
            float minX,
            float minY,
            float maxX,
            float maxY)
        {
            return new ScoreMonitorElement(
                role,
                ScoreMonitorRole.None,
                ScoreMonitorElementKind.Group,
                minX,
                minY,
                maxX,
                maxY,
                null,
                false,
                false,
                White,
                ScoreMonitorTeam.None,
                ScoreMonitorAlign.Center,
                0f,
                0f,
                false);
        }

        private static ScoreMonitorElement[] BuildTimer()
        {
            float minutes;
            float colon;
            float seconds;
            // The row width is worked out in canvas units (1621.2) because TimerColumns weighs its
            // slack in those units and not in fractions.
            TimerColumns((TimerRowMaxX - TimerRowMinX) * CanvasWidth, out minutes, out colon, out seconds);
            float total = minutes + colon + seconds;
            // Converts the column widths back into fractions of the row. With the stock numbers,
            // the colon starts at 732.95 / 1621.2 ≈ 0.452 and the seconds at 888.25 / 1621.2 ≈
            // 0.548.
            float colonLeft = minutes / total;
            float secondsLeft = (minutes + colon) / total;
            // Array order is authoring order: background, glow, row and digits, then the vignette.
            // SpritesOf keeps this order.
            return new[]
            {
                Picture(ScoreMonitorRole.Ground, ScoreMonitorRole.None, 0f, 0f, 1f, 1f, SpriteBackground, White),
                Picture(ScoreMonitorRole.TimerGlow, ScoreMonitorRole.None,
                    0f, 0f, 1f, 1f, SpriteTimerGlow,
                    new ScoreMonitorColor(0.47059f, 0.90196f, 0.58824f, 0.19608f), true),
                Group(ScoreMonitorRole.TimerRow, TimerRowMinX, TimerRowMinY, TimerRowMaxX, TimerRowMaxY),
                Text(ScoreMonitorRole.Minutes, ScoreMonitorRole.TimerRow,
                    0f, 0f, colonLeft, 1f, TimerGreen, ScoreMonitorAlign.Right, 2.7f, -10f, false),
                Text(ScoreMonitorRole.Colon, ScoreMonitorRole.TimerRow,
                    colonLeft, 0f, secondsLeft, 1f, TimerGreen, ScoreMonitorAlign.Center, 2.7f, -10f, false),
                Text(ScoreMonitorRole.Seconds, ScoreMonitorRole.TimerRow,
                    secondsLeft, 0f, 1f, 1f, TimerGreen, ScoreMonitorAlign.Left, 2.7f, -10f, false),
                VignetteElement
            };
        }

        private static ScoreMonitorElement[] BuildScore()
        {
            // The two team blocks stop at 0.492 and start at 0.508, which leaves a strip of about
            // 31 canvas units where the black ground shows.
            return new[]
            {
                Fill(ScoreMonitorRole.Ground, 0f, 0f, 1f, 1f, Black),
                Fill(ScoreMonitorRole.TeamBlockA, 0f, 0f, 0.492f, 1f, ArenaRed, ScoreMonitorTeam.A),
                Fill(ScoreMonitorRole.TeamBlockB, 0.508f, 0f, 1f, 1f, ArenaBlue, ScoreMonitorTeam.B),
                Text(ScoreMonitorRole.ScoreA, ScoreMonitorRole.None,
                    0.04f, 0.2f, 0.45f, 0.8f, White, ScoreMonitorAlign.Center, 20f, 0f, true),
                Text(ScoreMonitorRole.ScoreB, ScoreMonitorRole.None,
                    0.55f, 0.2f, 0.96f, 0.8f, White, ScoreMonitorAlign.Center, 0f, 0f, true),
                Picture(ScoreMonitorRole.IconGlow, ScoreMonitorRole.None,
                    0, 0.2f, 1f, 0.8f, SpriteIconGlow,
                    new ScoreMonitorColor(1f, 1f, 1f, 0.29804f), true),
                Picture(ScoreMonitorRole.IconBack, ScoreMonitorRole.None,
                    0f, 0.331f, 1f, 0.664f, SpriteIconBack,
                    new ScoreMonitorColor(0.09804f, 0.09804f, 0.09804f, 1f), true),
                Picture(ScoreMonitorRole.Icon, ScoreMonitorRole.IconBack,
                    0f, 0.15f, 1f, 0.87f, SpriteScoreIcon, White, true),
                VignetteElement
            };
        }

        /// <summary>
        /// Same layout as the score face, except that score texts give way to two toggle columns
        /// and the icon sprite differs.
        /// </summary>
        private static ScoreMonitorElement[] BuildAlive()
        {
            return new[]
            {
                Fill(ScoreMonitorRole.Ground, 0f, 0f, 1f, 1f, Black),
                Fill(ScoreMonitorRole.TeamBlockA, 0f, 0f, 0.492f, 1f, ArenaRed, ScoreMonitorTeam.A),
                Fill(ScoreMonitorRole.TeamBlockB, 0.508f, 0f, 1f, 1f, ArenaBlue, ScoreMonitorTeam.B),
                Toggles(ScoreMonitorRole.TogglesA, 0.17f, 0.02f, 0.325f, 0.98f),
                Toggles(ScoreMonitorRole.TogglesB, 0.675f, 0.02f, 0.83f, 0.98f),
                Picture(ScoreMonitorRole.IconGlow, ScoreMonitorRole.None,
                    0, 0.2f, 1f, 0.8f, SpriteIconGlow,
                    new ScoreMonitorColor(1f, 1f, 1f, 0.29804f), true),
                Picture(ScoreMonitorRole.IconBack, ScoreMonitorRole.None,
                    0f, 0.331f, 1f, 0.664f, SpriteIconBack,
                    new ScoreMonitorColor(0.09804f, 0.09804f, 0.09804f, 1f), true),
                Picture(ScoreMonitorRole.Icon, ScoreMonitorRole.IconBack,
                    0f, 0.15f, 1f, 0.87f, SpriteAliveIcon, White, true),
                VignetteElement
            };
        }

        /// <summary>
        /// Returns the shared cached array, so a write into it changes the face for every later
        /// caller.
        /// </summary>
        internal static ScoreMonitorElement[] ElementsOf(ScoreMonitorFace face)
        {
            switch (face)
            {
                case ScoreMonitorFace.Timer: return TimerElements;
                case ScoreMonitorFace.Score: return ScoreElements;
                case ScoreMonitorFace.Alive: return AliveElements;
                default: return NoElements;
            }
        }

        /// <summary>Distinct artwork referenced by a face, in authoring order.</summary>
        internal static string[] SpritesOf(ScoreMonitorFace face)
        {
            // The list keeps first-seen order and drops repeats, so the timer face gives
            // background, timer glow and vignette.
            var names = new List<string>();
            foreach (var element in ElementsOf(face))
            {
                if (element.Sprite != null && !names.Contains(element.Sprite)) names.Add(element.Sprite);
                if (element.Kind == ScoreMonitorElementKind.Toggles)
                {
                    if (!names.Contains(SpriteToggleOn)) names.Add(SpriteToggleOn);
                    if (!names.Contains(SpriteToggleOff)) names.Add(SpriteToggleOff);
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// Returns the first element with the role. The face arrays hold each role at most once, so
        /// this is also the only match.
        /// </summary>
        internal static bool TryFind(ScoreMonitorFace face, ScoreMonitorRole role, out ScoreMonitorElement element)
        {
            foreach (var candidate in ElementsOf(face))
            {
                if (candidate.Role != role) continue;
                element = candidate;
                return true;
            }
            element = default(ScoreMonitorElement);
            return false;
        }

        /// <summary>Absolute Canvas rect for a face role, calculated through its parent chain.</summary>
        internal static bool TryResolve(ScoreMonitorFace face, ScoreMonitorRole role, out ScoreMonitorRect rect)
        {
            // The rect starts as the whole canvas. A role missing from the face returns false with
            // this canvas rect still in the output.
            rect = new ScoreMonitorRect(0f, 0f, CanvasWidth, CanvasHeight);
            ScoreMonitorElement element;
            if (!TryFind(face, role, out element)) return false;

            ScoreMonitorRect parentRect = rect;
            // Recursion resolves the parent first, so parents must not form a cycle or this never
            // returns. A parent missing from the face fails the whole lookup.
            if (element.Parent != ScoreMonitorRole.None &&
                !TryResolve(face, element.Parent, out parentRect))
                return false;

            float width = parentRect.Width;
            float height = parentRect.Height;
            // Example: in the score face IconBack spans y 384.95 to 772.23 (0.331 and 0.664 of
            // 1163). The icon inside it then spans y 384.95 + 0.15 x 387.28 ≈ 443.05 to 384.95 +
            // 0.87 x 387.28 ≈ 721.89.
            rect = new ScoreMonitorRect(
                parentRect.X0 + element.MinX * width,
                parentRect.Y0 + element.MinY * height,
                parentRect.X0 + element.MaxX * width,
                parentRect.Y0 + element.MaxY * height);
            return true;
        }

        /// <summary>Uniformly fits artwork inside a region at its native aspect.</summary>
        internal static void FitInside(
            float boxWidth,
            float boxHeight,
            float spriteWidth,
            float spriteHeight,
            out float width,
            out float height)
        {
            // Any non-positive dimension gives an empty size instead of dividing by zero or
            // returning a negative size.
            if (boxWidth <= 0f || boxHeight <= 0f || spriteWidth <= 0f || spriteHeight <= 0f)
            {
                width = 0f;
                height = 0f;
                return;
            }
            // The smaller of the two ratios wins, so the sprite touches the box on one axis only.
            // A 1920x1080 sprite in a 1930x1163 box scales by 1.0052 to 1930 x 1085.6.
            float scale = Math.Min(boxWidth / spriteWidth, boxHeight / spriteHeight);
            width = spriteWidth * scale;
            height = spriteHeight * scale;
        }

        /// <summary>
        /// Native pixel sizes looked up by name through TryGetSprite; each sprite constant above
        /// has one entry here.
        /// </summary>
        internal static readonly ScoreMonitorSprite[] Sprites = new[]
        {
            new ScoreMonitorSprite(SpriteBackground, 1920, 1080, 0),
            new ScoreMonitorSprite(SpriteTimerGlow, 1920, 1080, 0),
            new ScoreMonitorSprite(SpriteVignette, 1920, 1080, 80),
            new ScoreMonitorSprite(SpriteIconGlow, 1250, 500, 0),
            new ScoreMonitorSprite(SpriteIconBack, 356, 356, 0),
            new ScoreMonitorSprite(SpriteScoreIcon, 250, 250, 0),
            new ScoreMonitorSprite(SpriteAliveIcon, 250, 250, 0),
            new ScoreMonitorSprite(SpriteToggleOn, 178, 178, 0),
            new ScoreMonitorSprite(SpriteToggleOff, 178, 178, 0)
        };

        /// <summary>
        /// Stock team colours used both by the score and alive fills and by TeamColor's fallback.
        /// </summary>
        internal static readonly ScoreMonitorColor ArenaRed = new ScoreMonitorColor(0.93725f, 0.00784f, 0.22745f, BlockAlpha);
        internal static readonly ScoreMonitorColor ArenaBlue = new ScoreMonitorColor(0.2549f, 0.30196f, 0.89804f, BlockAlpha);
        private static readonly ScoreMonitorColor White = new ScoreMonitorColor(1f, 1f, 1f, 1f);
        private static readonly ScoreMonitorColor Black = new ScoreMonitorColor(0f, 0f, 0f, 1f);
        internal static readonly ScoreMonitorColor TimerGreen = new ScoreMonitorColor(120f / 255f, 230f / 255f, 150f / 255f, 1f);

        /// <summary>
        /// One shared element placed last in every face array, so it is listed after all the face's
        /// other elements.
        /// </summary>
        private static readonly ScoreMonitorElement VignetteElement = Picture(
            ScoreMonitorRole.Vignette,
            ScoreMonitorRole.None,
            0f,
            0f,
            1f,
            1f,
            SpriteVignette,
            new ScoreMonitorColor(1f, 1f, 1f, 0.6f),
            false,
            true);

        /// <summary>
        /// Static fields initialise in textual order, and these builders read White, Black,
        /// TimerGreen, the arena colours and VignetteElement. Moving these lines above those fields
        /// would build the faces from uninitialised values.
        /// </summary>
        private static readonly ScoreMonitorElement[] TimerElements = BuildTimer();
        private static readonly ScoreMonitorElement[] ScoreElements = BuildScore();
        private static readonly ScoreMonitorElement[] AliveElements = BuildAlive();
        /// <summary>
        /// Empty array returned for the None face, so callers can loop over the result without
        /// checking for null.
        /// </summary>
        private static readonly ScoreMonitorElement[] NoElements = new ScoreMonitorElement[0];
    }
}
