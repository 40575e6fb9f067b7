/*
 * Compile-time constants marking this build as the user edition, with its display name.
 */
namespace PelmeVia.Tools
{
  internal static class EditionInfo
  {
    public const bool IsUserEdition = true;
    public const string DisplayName = "SolneVel User";
  }
}
