namespace CalligraphyVectorBuilder;

interface IGlyphLibrary
{
    IReadOnlyList<string> Artists { get; }

    int SampleCount { get; }

    IReadOnlyList<LibrarySample> Query(string character, string font);

    List<BezierRing> ReadBezierRings(LibrarySample sample);
}

enum LibrarySourceMode
{
    Local,
    Remote
}

/// <summary>
/// Members start at 1, so default value 0 matches neither kind.
/// </summary>
enum VectorLibraryKind
{
    Contour = 1,
    Bezier = 2
}
