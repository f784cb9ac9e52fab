/*
 * Wraps WPF dialogs, shell opening and UI-thread dispatch behind one service. When Automated is
 * set, no window appears: pickers return null, confirmations are logged and accepted, info and
 * errors are logged to Messages, and OpenPath does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using VelteRio.UI.ViewModels;
using Microsoft.Win32;

namespace VelteRio.App;

/// <summary>WPF dialogs and dispatching; in automated runs, messages are collected instead of shown.</summary>
public sealed class WpfUiServices : IUiServices
{
    private readonly Dispatcher _dispatcher;

    public WpfUiServices(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public bool Automated { get; set; }

    /// <summary>
    /// Filled only in automated runs, in call order, each entry prefixed "Confirm:", "Info:" or
    /// "Error:".
    /// </summary>
    public List<string> Messages { get; } = new List<string>();

    public string? PickFolder(string title, string? start = null)
    {
        // Returns null as if the user cancelled.
        if (Automated) return null;
        var dialog = new OpenFolderDialog { Title = title };
        // The start folder is used only if it exists; otherwise the dialog chooses its own
        // starting folder.
        if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
            dialog.InitialDirectory = start;
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public string? PickImageFile()
    {
        if (Automated) return null;
        var dialog = new OpenFileDialog
        {
            Title = "Open disk image",
            Filter = "All files (*.*)|*.*"
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public bool Confirm(string title, string message)
    {
        if (Automated)
        {
            Messages.Add("Confirm: " + title);
            // Automated confirmations are always answered yes, so flows that ask for consent still
            // run unattended.
            return true;
        }
        // The default result is No, so pressing Enter declines.
        return MessageBox.Show(Application.Current.MainWindow, message, title,
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public void Inform(string title, string message)
    {
        if (Automated)
        {
            Messages.Add("Info: " + title + " - " + message);
            return;
        }
        MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void Error(string title, string message)
    {
        if (Automated)
        {
            Messages.Add("Error: " + title + " - " + message);
            return;
        }
        MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public void OpenPath(string path)
    {
        if (Automated) return;
        // Shell execution opens the path with its associated handler, such as Explorer for a
        // folder.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public void Dispatch(Action action)
    {
        // On the dispatcher thread the action runs inline. From other threads it is queued with
        // BeginInvoke, and Dispatch returns before it runs.
        if (_dispatcher.CheckAccess())
        {
            action();
            return;
        }
        _dispatcher.BeginInvoke(action);
    }
}
