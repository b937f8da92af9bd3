/*
 * Builds the row template for remote squads: a three-column grid with labels bound to each item's
 * Name, CountText and Machine, where tapping a row runs the supplied command.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages
{
    public partial class SquadsPage : ContentPage
    {
        /// <summary>
        /// Every row this template creates shares the same command instance.
        /// </summary>
        private static DataTemplate CreateRemoteSquadRowTemplate(ICommand openSquadCommand)
        {
            // The factory runs once per row, so each row gets its own grid, labels and tap
            // recognizer.
            return new DataTemplate(() =>
            {
                // The star column takes the leftover width, so the two auto columns stay at the
                // right edge.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto)
                    }
                };

                var nameLabel = new Label();
                nameLabel.SetBinding(Label.TextProperty, nameof(RemoteSquadRow.Name));

                var countLabel = new Label();
                countLabel.SetBinding(Label.TextProperty, nameof(RemoteSquadRow.CountText));

                var machineLabel = new Label();
                machineLabel.SetBinding(Label.TextProperty, nameof(RemoteSquadRow.Machine));

                grid.Add(nameLabel, 0);
                grid.Add(countLabel, 1);
                grid.Add(machineLabel, 2);

                var tap = new TapGestureRecognizer { Command = openSquadCommand };
                // "." binds to the row's whole binding context, so the command receives the
                // RemoteSquadRow itself.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                grid.GestureRecognizers.Add(tap);

                return grid;
            });
        }
    }
}
