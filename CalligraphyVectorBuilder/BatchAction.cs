namespace CalligraphyVectorBuilder;

/// <summary>
/// Values count up from zero in declaration order, so inserting a member renumbers later ones.
/// </summary>
enum BatchAction
{
    Start,
    PreprocessTransparent,
    PreprocessGray,
    RefreshCache,
    TempCopy,
    MissingGlyph,
    AddMissingGlyph,
    UploadLibrary,
    CheckUpdate,
    UploadUpdateFiles,
    CheckVersionDeadline,
    SetVersionDeadline,
    RecordLogin
}
