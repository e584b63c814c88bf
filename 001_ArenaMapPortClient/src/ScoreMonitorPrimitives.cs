namespace ArenaMapPort.Client;

/// <summary>
/// A plain-value equivalent of Unity's Color (0..1 floats), kept out of Unity's type space.
/// </summary>
internal readonly struct ScoreMonitorColor
{
    /// <summary>
    /// No range check here; components are stored exactly as passed.
    /// </summary>
    internal readonly float R, G, B, A;
    internal ScoreMonitorColor(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
}

/// <summary>
/// A sprite: its asset name, its size and its slice border.
/// </summary>
internal readonly struct ScoreMonitorSprite
{
    internal readonly string Name;
    internal readonly int Width, Height;
    /// <summary>
    /// Stored as given, with no check against Width or Height.
    /// </summary>
    internal readonly int Border;
    internal ScoreMonitorSprite(string name, int width, int height, int border)
    { Name = name; Width = width; Height = height; Border = border; }
}

/// <summary>
/// An axis-aligned rectangle in UI units.
/// </summary>
internal readonly struct ScoreMonitorRect
{
    internal readonly float X0, Y0, X1, Y1;
    internal ScoreMonitorRect(float x0, float y0, float x1, float y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
    /// <summary>
    /// Not normalised: Width or Height is negative when X1 &lt; X0 or Y1 &lt; Y0.
    /// </summary>
    internal float Width => X1 - X0;
    internal float Height => Y1 - Y0;
}

/// <summary>
/// One element of a monitor layout: its role and its parent's role, what kind of element it is,
/// its anchors within the parent, the sprite and how it is drawn, its tint, the team it belongs
/// to, and the text styling it carries.
/// </summary>
internal readonly struct ScoreMonitorElement
{
    /// <summary>
    /// The parent is named by role, so the parent–child link holds only if each parent role is
    /// defined in the same layout.
    /// </summary>
    internal readonly ScoreMonitorRole Role, Parent;
    internal readonly ScoreMonitorElementKind Kind;
    internal readonly float MinX, MinY, MaxX, MaxY;     // anchors as fractions of the parent
    internal readonly string Sprite;
    internal readonly bool PreserveAspect, Sliced;
    internal readonly ScoreMonitorColor Tint;
    internal readonly ScoreMonitorTeam Team;
    internal readonly ScoreMonitorAlign Align;
    internal readonly float CharacterSpacing, LineSpacing;
    internal readonly bool Ellipsis;

    /// <summary>
    /// Every argument is stored as given; anchors, spacing and sprite name are not checked here.
    /// </summary>
    internal ScoreMonitorElement(ScoreMonitorRole role, ScoreMonitorRole parent, ScoreMonitorElementKind kind,
        float minX, float minY, float maxX, float maxY, string sprite, bool preserveAspect, bool sliced,
        ScoreMonitorColor tint, ScoreMonitorTeam team, ScoreMonitorAlign align,
        float characterSpacing, float lineSpacing, bool ellipsis)
    {
        Role = role; Parent = parent; Kind = kind;
        MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
        Sprite = sprite; PreserveAspect = preserveAspect; Sliced = sliced; Tint = tint;
        Team = team; Align = align; CharacterSpacing = characterSpacing; LineSpacing = lineSpacing; Ellipsis = ellipsis;
    }
}
