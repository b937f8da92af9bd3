namespace VALNOTRA.Desktop.Services;

/// The shape a generated window layout takes.
public enum LayoutGeneratorKind
{
    Grid,
    Rows,
    Columns,
    MainPlusColumn,
    MainPlusRow,
    PictureInPicture,
    Cascade,
}

/// How a layout slot's window is styled.
public enum LayoutWindowStyle
{
    Normal,
    Borderless,
    Maximized,
}

/// The order in which a layout's windows are stacked.
public enum LayoutZOrderMode
{
    /// <summary>
    /// Default is zero, so an unset z-order mode falls back to Default.
    /// </summary>
    Default,
    Ascending,
    Descending,
    MainOnTop,
    MainAtBack,
}

/// What part of a slot the pointer grabbed in the layout editor.
public enum SlotGrab
{
    /// <summary>
    /// None is zero and means the pointer grabbed nothing.
    /// </summary>
    None,
    Move,
    ResizeRight,
    ResizeBottom,
    ResizeCorner,
}
