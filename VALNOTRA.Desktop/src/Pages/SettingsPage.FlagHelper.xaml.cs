/*
 * Nests a private helper in the settings page that marks strings as enabled.
 */
using Microsoft.Maui.Controls;

using VALNOTRA.Desktop.Services;
 
namespace VALNOTRA.Desktop.Pages;

public partial class SettingsPage : ContentPage, ITabPage
{
	private sealed class FlagHelper
	{
		/// <summary>
		/// Any input, null included, passes through unchanged with true.
		/// </summary>
		private static (string, bool) Enabled(string value)
		{
			return (value, true);
		}
	}
}
