/*
 * Theme choices, where System follows the Windows light/dark app setting.
 */
namespace SolriRen.App.Theming;

public enum AppTheme
{
    System,
    Light,
    Dark,
}
