/*
 * Supplies the default theme. It merges a fixed, ordered list of resource dictionaries from the
 * View.Themes assembly into the application-wide resources, and provides StartupWindow as the
 * splash window.
 */
using System.Windows;
using Qualero.LineGene.View.UI.Common;

// ReSharper disable once CheckNamespace

namespace Qualero.LineGene.View.UI
{
  // ReSharper disable once ClassNeverInstantiated.Global
  public class ViewThemeProvider : AbstractThemeProvider
  {
    /// <summary>
    /// Each filename fills {0}, giving a component path inside the View.Themes assembly.
    /// </summary>
    private static readonly string _packUriTemplate = "/View.Themes;component/{0}";
    /// <summary>
    /// Order matters, since later dictionaries can refer to resources from earlier ones. The {lang}
    /// entry is passed on unchanged, and any substitution is left to ApplyThemes.
    /// </summary>
    private static string[] _applicationThemeFilenames =
    {
      "common/WPF.xaml",
      "common/ColorAndBurshes.xaml",
      "{lang}/ControlsBaseStyle.xaml",
      "common/ControlsBaseStyle.xaml",
      "common/Button.xaml",
      "common/TabControl.xaml",
      "common/Converters.xaml",
      "common/Slider.xaml",
      "common/Misc.xaml",
      "common/Images.xaml",
      "common/Buttons/StartRunButtonStyle.xaml",
      "common/MainWindow/MainMenu.xaml",
      "common/MainWindow/ListBox.xaml",
      "common/MainWindow/RadioButton.xaml",
      "common/MainWindow/TabControl.xaml",
      "common/MainWindow/MainWindow.xaml",
      "common/DataGrid/Brushes.xaml",
      "common/DataGrid/DataGrid.Generic.xaml",
      "common/Keyboard/Keyboard.xaml"
    };

    public override void ApplyApplicationThemes()
    {
      // Merging into Application.Current.Resources makes these styles apply to every window.
      ApplyThemes(System.Windows.Application.Current.Resources, _packUriTemplate,
        _applicationThemeFilenames);
    }

    public override Window CreateStartupWindow()
    {
      return new StartupWindow();
    }

    public override string GetThemeName()
    {
      return "default";
    }
  }

}
