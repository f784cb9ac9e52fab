/*
 * Declares an immutable record that wraps page content with a title and caption.
 */
namespace VelteRio.UI.ViewModels;

public sealed record PageFrame(string Title, string Caption, object Inner);
