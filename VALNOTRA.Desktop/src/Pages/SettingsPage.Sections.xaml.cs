/*
 * Builds the settings page's about section and pin section in code, and gives the page fixed tab
 * values. Each control takes its text, visibility or command from a binding path, resolved against
 * the binding context the page passes down; the paths name SettingsViewModel members.
 * BuildAboutSection calls AddFolderRow once per folder, and each call adds a plain variant and a
 * tappable variant of the same folder text.
 */
using Microsoft.Maui.Controls;
using System;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages
{
    public partial class SettingsPage : ContentPage, ITabPage
    {
        public event EventHandler? TabTitleChanged;
        public event EventHandler? TabCloseRequested;

        /// <summary>
        /// The tab members are expression-bodied constants, so every read returns the same value.
        /// </summary>
        public string TabTitle => "설정";
        public int TabActivationPriority => 10050;
        public bool CloseOnRemoteDisconnect => false;
        public bool AskConfirmOnClose => false;
        public string CloseConfirmMessage => "설정 창을 닫으시겠습니까?";

        private View BuildAboutSection()
        {
            var layout = new VerticalStackLayout();

            var applyUpdate = new Button();
            // Nested path: it is resolved through the context's Updates property, then through its
            // CanApply.
            applyUpdate.SetBinding(IsVisibleProperty, "Updates.CanApply");
            layout.Children.Add(applyUpdate);

            var version = new Label();
            version.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AboutVersionText));
            layout.Children.Add(version);

            // Each call adds two labels. The four rows differ only in the folder path and in the
            // pair of flags that choose which label shows.
            AddFolderRow(layout, "About.AppDirectory", nameof(SettingsViewModel.AppFolderIsText), nameof(SettingsViewModel.AppFolderIsLink));
            AddFolderRow(layout, "About.DataDirectory", nameof(SettingsViewModel.DataFolderIsText), nameof(SettingsViewModel.DataFolderIsLink));
            AddFolderRow(layout, "About.UserDataDirectory", nameof(SettingsViewModel.UserDataFolderIsText), nameof(SettingsViewModel.UserDataFolderIsLink));
            AddFolderRow(layout, "About.LogDirectory", nameof(SettingsViewModel.LogsFolderIsText), nameof(SettingsViewModel.LogsFolderIsLink));

            var releaseNotesHeader = new Label();
            // The header and the notes label share one flag, so they appear and hide together.
            releaseNotesHeader.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.HasReleaseNotes));
            layout.Children.Add(releaseNotesHeader);

            var releaseNotes = new Label();
            releaseNotes.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.HasReleaseNotes));
            layout.Children.Add(releaseNotes);

            var copyDiagnostics = new Button();
            copyDiagnostics.SetBinding(Button.CommandProperty, nameof(SettingsViewModel.CopyDiagnosticsCommand));
            layout.Children.Add(copyDiagnostics);

            var status = new Label();
            status.SetBinding(Label.TextProperty, nameof(SettingsViewModel.AboutStatus));
            layout.Children.Add(status);

            return layout;
        }

        /// <summary>
        /// Both labels bind their text to the same path and their visibility to separate flags, so
        /// the view model decides which one shows. Tapping the link label runs
        /// OpenFolderLinkCommand.
        /// </summary>
        private static void AddFolderRow(VerticalStackLayout layout, string path, string isTextPath, string isLinkPath)
        {
            var text = new Label();
            text.SetBinding(IsVisibleProperty, isTextPath);
            text.SetBinding(Label.TextProperty, path);
            layout.Children.Add(text);

            var link = new Label();
            link.SetBinding(IsVisibleProperty, isLinkPath);
            link.SetBinding(Label.TextProperty, path);
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(SettingsViewModel.OpenFolderLinkCommand));
            // The parameter uses the same path as the text, so the command receives the folder
            // text the user sees, for example the value at About.AppDirectory.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, path);
            link.GestureRecognizers.Add(tap);
            layout.Children.Add(link);
        }

        private View BuildPinSection()
        {
            var remote = new VerticalStackLayout();
            // The outer container hides the whole section unless IsRemote is true.
            remote.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.IsRemote));

            var pins = new VerticalStackLayout();
            pins.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.IsPins));
            // Because pins sits inside remote, it shows only when IsRemote and IsPins are both
            // true.
            remote.Children.Add(pins);

            var noSquads = new Label();
            noSquads.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.HasNoPinSquads));
            pins.Children.Add(noSquads);

            var squads = new Picker();
            squads.SetBinding(IsVisibleProperty, nameof(SettingsViewModel.HasPinSquads));
            squads.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsViewModel.PinSquads));
            // TwoWay writes the user's choice back to SelectedPinSquadIndex, and a change in the
            // view model moves the picker's selection.
            squads.SetBinding(Picker.SelectedIndexProperty, nameof(SettingsViewModel.SelectedPinSquadIndex), BindingMode.TwoWay);
            pins.Children.Add(squads);

            return remote;
        }
    }
}
