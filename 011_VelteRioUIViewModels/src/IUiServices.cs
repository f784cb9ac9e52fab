using System;

namespace VelteRio.UI.ViewModels;

/// <summary>
/// The handful of UI-framework services the view-models need (folder pickers,
/// message boxes, opening a path in the file explorer). This keeps the view-models
/// free of a hard dependency on the GUI toolkit; the host implements it on its UI thread.
/// </summary>
public interface IUiServices
{
    /// <summary>Show a folder-picker dialog; returns the chosen path (or null if cancelled).</summary>
    string? PickFolder(string title, string? start = null);

    /// <summary>Show an image-file picker; returns the chosen path (or null).</summary>
    string? PickImageFile();

    /// <summary>Ask a Yes/No question; returns true if the user chose Yes.</summary>
    bool Confirm(string title, string message);

    /// <summary>Show an informational message.</summary>
    void Inform(string title, string message);

    /// <summary>Show an error message.</summary>
    void Error(string title, string message);

    /// <summary>Open a folder/file in the OS file explorer.</summary>
    void OpenPath(string path);

    /// <summary>Marshal an action onto the UI thread.</summary>
    void Dispatch(Action action);
}
