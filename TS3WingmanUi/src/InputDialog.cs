/*
 * Builds a small modal prompt in code, with one text box plus OK and Cancel buttons, and copies
 * its owner's colours. It returns the trimmed text on OK, or null on Cancel or close.
 */
using System.Windows;
using System.Windows.Controls;

namespace TS3Wingman.Ui;

internal static class InputDialog
{
    public static string? Show(Window owner, string prompt, string title, string defaultValue = "")
    {
        var win = new Window
        {
            Title = title,
            Width = 340,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Background = owner.Background,
            Foreground = owner.Foreground
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        var box = new TextBox { Text = defaultValue, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(box);

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var okBtn = new Button { Content = "OK", Width = 72, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancelBtn = new Button { Content = "Cancel", Width = 72, IsCancel = true };
        btnRow.Children.Add(okBtn);
        btnRow.Children.Add(cancelBtn);
        panel.Children.Add(btnRow);
        win.Content = panel;

        string? result = null;
        // result is set only by OK, so Esc (IsCancel) or closing the window leaves it null; an
        // empty box returns an empty string, not null.
        okBtn.Click += (_, _) => { result = box.Text.Trim(); win.DialogResult = true; };
        cancelBtn.Click += (_, _) => { win.DialogResult = false; };
        // Selecting all the text on Loaded lets typing replace the default value at once.
        box.Loaded += (_, _) => { box.SelectAll(); box.Focus(); };

        // Applied before ShowDialog, which blocks until DialogResult is set or the window closes.
        App.SetTitleBarTheme(win);
        return win.ShowDialog() == true ? result : null;
    }
}
