// Stand-in for WPF's PresentationFramework (not in Mono): WPF is not rebuilt, this only lets
// NeptusDroid.Device (whose DataRow property has this type) load off Windows.
namespace System.Windows.Controls
{
    public class DataGridRow
    {
    }
}
