/*
 * Declares the immutable record for one navigation entry: its key, title and glyph.
 */
namespace VelteRio.UI.ViewModels;

public sealed record NavItem(string Key, string Title, string Glyph);
