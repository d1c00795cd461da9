namespace Valnovan.Gui
{
    /// <summary>
    /// Members are numbered by position, so reordering them changes any stored value.
    /// </summary>
    internal enum GuiDisplayMode
    {
        New,
        Compatible      // Enables compatibility with environments that do not work with the New GUI
    }
}
