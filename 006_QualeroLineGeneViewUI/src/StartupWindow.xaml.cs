/*
 * A splash window that closes itself four seconds after it loads, or on a mouse click once more
 * than two seconds have passed. While closing, it shrinks step by step toward its centre and shows
 * the application's main window partway through. Its version text is a configured string with
 * "V1.0" replaced by the app's version number.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.UI
{
  // ReSharper disable once ClassNeverInstantiated.Global
  public partial class StartupWindow
  {
    /// <summary>
    /// Tick count in milliseconds taken when the window loads; OnMouseDown measures elapsed time
    /// from it.
    /// </summary>
    private int _startTime;
    public string AppVersion =>
      AppHelper.Config.Setting.Properties.Get("AppVersion").Replace("V1.0",
        AppHelper.AppVerNo);
    public string AppCopyright => "Copyright © Example Life Sciences";

    public StartupWindow()
    {
      InitializeComponent();
    }

    // ReSharper disable InconsistentNaming
    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      var timer = new System.Windows.Threading.DispatcherTimer
      {
        Interval = TimeSpan.FromSeconds(4)
      };
      timer.Tick += (o, ea) =>
      {
        timer.Stop();
        CloseWindow();
      };
      timer.Start();
      this._startTime = System.Environment.TickCount;
    }
    // ReSharper restore InconsistentNaming

    protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
      base.OnMouseDown(e);

      // Clicks in the first two seconds are ignored, so a click at 1.5 s does nothing and one at
      // 2.5 s closes the window.
      if (System.Environment.TickCount - this._startTime >
          TimeSpan.FromSeconds(2).TotalMilliseconds)
      {
        CloseWindow();
      }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      var disappear = new Action(() =>
      {
        // Each step shifts the window by 5% of its size and shrinks it by 10%, keeping the centre
        // in place; a 600-wide window moves 30 right and becomes 540 wide.
        Left += Width * 0.05;
        this.Width *= 0.9;
        Top += Height * 0.05;
        this.Height *= 0.9;
        Thread.Sleep(15);
        if (this.Width < 400)
        {
          this.mainGrid.Visibility = System.Windows.Visibility.Collapsed;
        }
      });
      for (var i = 0; i < 15; i++)
      {
        disappear();
      }

      // After 15 steps the window is about 21% of its starting size; the last 5 steps bring it to
      // about 12%.
      Application.Current.MainWindow.Show();

      for (var i = 0; i < 5; i++)
      {
        disappear();
      }

      base.OnClosing(e);
    }

    private void CloseWindow()
    {
      // Any exception from Close is swallowed, so neither the timer tick nor a click passes it on.
      try
      {
        this.Close();
      }
      catch (Exception)
      {
      }
    }
  }
}
