using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using VALNOTRA.Desktop.Ic;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The Instance Controller page's file dialogs: import picks a file with the app's file picker,
/// export goes to the user's documents folder under the suggested name (as settings export does).
/// Both answer "" when there is nothing to use.
/// </summary>
public sealed class IcFileDialogs : IIcFileDialogs
{
    private readonly Func<string> _filterText;

    public IcFileDialogs(Func<string> filterText) => _filterText = filterText;

    public async Task<string> PickImportAsync()
    {
        var pick = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = _filterText(),
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                [DevicePlatform.WinUI] = new[] { ".json" }
            })
        });
        return pick?.FullPath ?? "";
    }

    public Task<string> PickExportAsync(string suggestedName) =>
        Task.FromResult(string.IsNullOrWhiteSpace(suggestedName) ? ""
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.GetFileName(suggestedName)));
}
