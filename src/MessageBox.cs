/*
 * Wraps the WinForms MessageBox.Show overloads that take an owner and passes the text and caption
 * through Loc.T first. Because this class has the same name and sits in the PixelShow namespace, a
 * plain MessageBox.Show call inside that namespace resolves to this wrapper rather than to the
 * framework class.
 */
namespace PixelShow;

internal static class MessageBox
{
    public static DialogResult Show(IWin32Window owner, string text, string caption)
        => System.Windows.Forms.MessageBox.Show(owner, Loc.T(text), Loc.T(caption));

    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons)
        => System.Windows.Forms.MessageBox.Show(owner, Loc.T(text), Loc.T(caption), buttons);

    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
        MessageBoxIcon icon)
        => System.Windows.Forms.MessageBox.Show(owner, Loc.T(text), Loc.T(caption), buttons, icon);

    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
        MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        => System.Windows.Forms.MessageBox.Show(owner, Loc.T(text), Loc.T(caption), buttons, icon, defaultButton);
}
