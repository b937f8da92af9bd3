/*
 * Static accessors for the settings page bindings, all taking a SettingsViewModel as the source.
 * Each binding has a "_p_" reader that returns a tuple of the value and a flag telling whether the
 * path resolved, and an "_e_" member that returns the object along the path. Two-way entries also
 * have an "_x_" writer that pushes a new value back into the view model. All members are stateless
 * statics, so one set serves every page instance, and nothing here depends on call order.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

/// <summary>App settings tab host.</summary>
public partial class SettingsPage : ContentPage, ITabPage
{
    /// <summary>
    /// Reader pattern used throughout: on a non-null source it returns the property with true, e.g.
    /// IsGeneral true gives (true, true). On a null source `default` gives (false, false), so the
    /// flag, not the value, tells "no source" apart from a real false.
    /// </summary>
    private static (bool, bool) __tb_vis_p_общий_settings(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsGeneral, true); return default; }
    /// <summary>
    /// Companion to the reader: returns the object that owns the property read above, which for
    /// flat paths like this one is the source itself.
    /// </summary>
    private static object __tb_vis_e_общий_settings(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Reads the same IsGeneral as the entry above, yet is kept as a separate pair because it
    /// belongs to a different binding; behaviour is identical.
    /// </summary>
    private static (bool, bool) __tb_txt_p_общий(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsGeneral, true); return default; }
    private static object __tb_txt_e_общий(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Hands out ShowSectionCommand, which takes a string parameter. Each of the six section groups
    /// below has its own copy of this accessor, all returning the same command instance from the
    /// view model.
    /// </summary>
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand<string>, bool) __tb_cmd_p___invoke_show_section(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.ShowSectionCommand, true); return default; }
    private static object __tb_cmd_e___invoke_show_section(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Second text binding on IsGeneral. It closes the four-part group of vis, txt, cmd and txt_2
    /// that each section repeats.
    /// </summary>
    private static (bool, bool) __tb_txt_p_общий_2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsGeneral, true); return default; }
    private static object __tb_txt_e_общий_2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Same four-part group as above, keyed on IsRemote instead of IsGeneral.
    /// </summary>
    private static (bool, bool) __tb_vis_p_удалённый_доступ_settings(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsRemote, true); return default; }
    private static object __tb_vis_e_удалённый_доступ_settings(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_удалённый_доступ(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsRemote, true); return default; }
    private static object __tb_txt_e_удалённый_доступ(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand<string>, bool) __tb_cmd_p___invoke_show_section_2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.ShowSectionCommand, true); return default; }
    private static object __tb_cmd_e___invoke_show_section_2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_удалённый_доступ_2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsRemote, true); return default; }
    private static object __tb_txt_e_удалённый_доступ_2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Group keyed on IsPins, laid out exactly like the previous two.
    /// </summary>
    private static (bool, bool) __tb_vis_p_закрепления_settings(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsPins, true); return default; }
    private static object __tb_vis_e_закрепления_settings(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_закрепления(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsPins, true); return default; }
    private static object __tb_txt_e_закрепления(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand<string>, bool) __tb_cmd_p___invoke_show_section_3(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.ShowSectionCommand, true); return default; }
    private static object __tb_cmd_e___invoke_show_section_3(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_закрепления_2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsPins, true); return default; }
    private static object __tb_txt_e_закрепления_2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Group keyed on IsHotkeys.
    /// </summary>
    private static (bool, bool) __tb_vis_p_быстрые_команды_settings(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsHotkeys, true); return default; }
    private static object __tb_vis_e_быстрые_команды_settings(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_быстрые_команды(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsHotkeys, true); return default; }
    private static object __tb_txt_e_быстрые_команды(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand<string>, bool) __tb_cmd_p___invoke_show_section_4(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.ShowSectionCommand, true); return default; }
    private static object __tb_cmd_e___invoke_show_section_4(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_быстрые_команды_2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsHotkeys, true); return default; }
    private static object __tb_txt_e_быстрые_команды_2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Group keyed on IsKeyMaps.
    /// </summary>
    private static (bool, bool) __tb_vis_p_клавиатура_переназначение_settings(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsKeyMaps, true); return default; }
    private static object __tb_vis_e_клавиатура_переназначение_settings(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_клавиатура_переназначение(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsKeyMaps, true); return default; }
    private static object __tb_txt_e_клавиатура_переназначение(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand<string>, bool) __tb_cmd_p___invoke_show_section_5(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.ShowSectionCommand, true); return default; }
    private static object __tb_cmd_e___invoke_show_section_5(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_клавиатура_переназначение_2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsKeyMaps, true); return default; }
    private static object __tb_txt_e_клавиатура_переназначение_2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Group keyed on IsAdvanced, the last of the six section groups.
    /// </summary>
    private static (bool, bool) __tb_vis_p_дополнительно_settings(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsAdvanced, true); return default; }
    private static object __tb_vis_e_дополнительно_settings(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_дополнительно(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsAdvanced, true); return default; }
    private static object __tb_txt_e_дополнительно(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (CommunityToolkit.Mvvm.Input.IRelayCommand<string>, bool) __tb_cmd_p___invoke_show_section_6(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.ShowSectionCommand, true); return default; }
    private static object __tb_cmd_e___invoke_show_section_6(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (bool, bool) __tb_txt_p_дополнительно_2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsAdvanced, true); return default; }
    private static object __tb_txt_e_дополнительно_2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// A further visibility reader on IsGeneral, outside the section groups. It still returns
    /// (false, false) when no view model is present.
    /// </summary>
    private static (bool, bool) __tb_vis_p_общий_2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.IsGeneral, true); return default; }
    private static object __tb_vis_e_общий_2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// String readers follow the same rule: a null source yields (null, false), so a null value
    /// with a true flag means the property itself is null.
    /// </summary>
    private static (string, bool) __tb_txt_p__2(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.GameLocation, true); return default; }
    private static object __tb_txt_e__2(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Reads GameFoundText. Its "_e_" partner again returns the root view model.
    /// </summary>
    private static (string, bool) __tb_txt_p__3(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.GameFoundText, true); return default; }
    private static object __tb_txt_e__3(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Reads the GameFound flag as a bool for a tooltip-style binding.
    /// </summary>
    private static (bool, bool) __tb_tip_p__4(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.GameFound, true); return default; }
    private static object __tb_tip_e__4(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Two-step path: the null-conditional yields null when the source or LaunchSettings is
    /// missing, and either case returns (null, false) rather than throwing.
    /// </summary>
    private static (VALNOTRA.Desktop.Mvvm.Cmd, bool) __tb_cmd_p___launch_edit_options_6(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc?.LaunchSettings; if (c is not null) return (c.EditCmd, true); return default; }
    /// <summary>
    /// The "_root" accessor exposes the top of the LaunchSettings path, while the next member
    /// exposes the nested object that EditCmd is read from.
    /// </summary>
    private static object __tb_cmd_e___launch_edit_options_root(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Returns LaunchSettings itself. Unlike the reader, it dereferences the source directly
    /// without a null-conditional.
    /// </summary>
    private static object __tb_cmd_e___launch_edit_options_6(SettingsViewModel __tb_vsrc) => __tb_vsrc.LaunchSettings;
    /// <summary>
    /// Supplies the option list for the wait selector. The selected index read below is an index
    /// into this array.
    /// </summary>
    private static (string[], bool) __tb_spin_p__3(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.WaitOptions, true); return default; }
    private static object __tb_spin_e__3(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Index reader for the wait selector. With no source it returns (0, false), so 0 with a false
    /// flag is not a real selection.
    /// </summary>
    private static (int, bool) __tb_spin_p_x_selected_wait_index(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.SelectedWaitIndex, true); return default; }
    /// <summary>
    /// Writer half of the two-way index binding. It assigns the incoming index unchanged and
    /// silently does nothing when the source is null.
    /// </summary>
    private static void __tb_spin_x_selected_wait_index(SettingsViewModel __tb_vsrc, int __tb_e) { var c = __tb_vsrc; if (c is not null) c.SelectedWaitIndex = __tb_e; }
    private static object __tb_spin_e_x_selected_wait_index(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Checkbox reader. Its writer below makes CloseClientsOnExit two-way.
    /// </summary>
    private static (bool, bool) __tb_chk_p_x_close_clients_on_exit(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.CloseClientsOnExit, true); return default; }
    /// <summary>
    /// Assigns the checkbox state straight to the property. A null source drops the write.
    /// </summary>
    private static void __tb_chk_x_close_clients_on_exit(SettingsViewModel __tb_vsrc, bool __tb_e) { var c = __tb_vsrc; if (c is not null) c.CloseClientsOnExit = __tb_e; }
    private static object __tb_chk_e_x_close_clients_on_exit(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Two-way pair for StartWithWindows, same shape as the checkbox above.
    /// </summary>
    private static (bool, bool) __tb_chk_p_x_start_with_windows(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.StartWithWindows, true); return default; }
    private static void __tb_chk_x_start_with_windows(SettingsViewModel __tb_vsrc, bool __tb_e) { var c = __tb_vsrc; if (c is not null) c.StartWithWindows = __tb_e; }
    private static object __tb_chk_e_x_start_with_windows(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Two-way pair for CloseToTray.
    /// </summary>
    private static (bool, bool) __tb_chk_p_x_close_to_tray(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.CloseToTray, true); return default; }
    private static void __tb_chk_x_close_to_tray(SettingsViewModel __tb_vsrc, bool __tb_e) { var c = __tb_vsrc; if (c is not null) c.CloseToTray = __tb_e; }
    private static object __tb_chk_e_x_close_to_tray(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Option list for the language selector, paired with SelectedLanguageIndex below.
    /// </summary>
    private static (string[], bool) __tb_spin_p__5(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.LanguageOptions, true); return default; }
    private static object __tb_spin_e__5(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (int, bool) __tb_spin_p_x_selected_language_index(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.SelectedLanguageIndex, true); return default; }
    /// <summary>
    /// Writes the chosen language index back, passed through without a bounds check here.
    /// </summary>
    private static void __tb_spin_x_selected_language_index(SettingsViewModel __tb_vsrc, int __tb_e) { var c = __tb_vsrc; if (c is not null) c.SelectedLanguageIndex = __tb_e; }
    private static object __tb_spin_e_x_selected_language_index(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// LogSummary is two-way, unlike the other text readers, so it has an "_x_" writer.
    /// </summary>
    private static (string, bool) __tb_txt_p_log_summary(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.LogSummary, true); return default; }
    private static void __tb_txt_x_log_summary(SettingsViewModel __tb_vsrc, string __tb_e) { var c = __tb_vsrc; if (c is not null) c.LogSummary = __tb_e; }
    private static object __tb_txt_e_log_summary(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Option list for the log retention selector, paired with SelectedKeepLogsIndex.
    /// </summary>
    private static (string[], bool) __tb_spin_p__7(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.KeepLogsOptions, true); return default; }
    private static object __tb_spin_e__7(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    private static (int, bool) __tb_spin_p_x_selected_keep_logs_index(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.SelectedKeepLogsIndex, true); return default; }
    /// <summary>
    /// Writes the retention index back unchanged. A null source means no write.
    /// </summary>
    private static void __tb_spin_x_selected_keep_logs_index(SettingsViewModel __tb_vsrc, int __tb_e) { var c = __tb_vsrc; if (c is not null) c.SelectedKeepLogsIndex = __tb_e; }
    private static object __tb_spin_e_x_selected_keep_logs_index(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// VersionLine is read-only here: there is a reader and owner accessor but no writer.
    /// </summary>
    private static (string, bool) __tb_txt_p_version_line(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.VersionLine, true); return default; }
    private static object __tb_txt_e_version_line(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// AddinLine is read-only in the same way.
    /// </summary>
    private static (string, bool) __tb_txt_p_addin_line(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.AddinLine, true); return default; }
    private static object __tb_txt_e_addin_line(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Nested path through Updates. A missing source or missing Updates gives (null, false).
    /// </summary>
    private static (string, bool) __tb_txt_p_status_text_3(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc?.Updates; if (c is not null) return (c.StatusText, true); return default; }
    /// <summary>
    /// Writes StatusText on the Updates object. If Updates is null the value is discarded without
    /// error.
    /// </summary>
    private static void __tb_txt_x_status_text_3(SettingsViewModel __tb_vsrc, string __tb_e) { var c = __tb_vsrc?.Updates; if (c is not null) c.StatusText = __tb_e; }
    /// <summary>
    /// As with LaunchSettings, the path has two owner accessors: this one returns the root view
    /// model.
    /// </summary>
    private static object __tb_txt_e_status_text_3(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Returns the Updates object itself, dereferencing the source without a null check.
    /// </summary>
    private static object __tb_txt_e_updates(SettingsViewModel __tb_vsrc) => __tb_vsrc.Updates;
    /// <summary>
    /// Async command accessors read straight from the root view model. A null source gives (null,
    /// false).
    /// </summary>
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand, bool) __tb_cmd_p_run_setup_guide_command_4(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.RunSetupGuideCommand, true); return default; }
    private static object __tb_cmd_e_run_setup_guide_command_4(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Same pattern for CheckForUpdatesCommand.
    /// </summary>
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand, bool) __tb_cmd_p_check_for_updates_command_4(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.CheckForUpdatesCommand, true); return default; }
    private static object __tb_cmd_e_check_for_updates_command_4(SettingsViewModel __tb_vsrc) => __tb_vsrc;
    /// <summary>
    /// Same pattern for ApplyUpdateCommand. Its owner accessor below returns the root view model.
    /// </summary>
    private static (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand, bool) __tb_cmd_p_apply_update_command_4(SettingsViewModel __tb_vsrc) { var c = __tb_vsrc; if (c is not null) return (c.ApplyUpdateCommand, true); return default; }
    private static object __tb_cmd_e_apply_update_command_4(SettingsViewModel __tb_vsrc) => __tb_vsrc;
}
