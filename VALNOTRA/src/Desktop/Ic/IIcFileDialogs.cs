/*
 * Asynchronous file pickers for importing and exporting, the export one taking a suggested name.
 */
using System.Threading.Tasks;

namespace VALNOTRA.Desktop.Ic;

public interface IIcFileDialogs
{
    Task<string> PickImportAsync();
    Task<string> PickExportAsync(string suggestedName);
}
