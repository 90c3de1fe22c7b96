/*
 * Backs the About dialog. The constructor copies the image of the "AppIcon" application resource
 * into the logo and sets a localized title built from the configured application title. AppVersion
 * builds its text from the configured "AppVersion" property.
 */
using System;
using System.Windows;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using Qualero.LineGene.Services;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Windows {
	/// <summary>
	/// Interaction logic for AboutWindow.xaml
	/// </summary>
	public partial class AboutWindow : Window {
		public AboutWindow() {
			this.InitializeComponent();

			logoImage.Source = ( (Image)Application.Current.FindResource( "AppIcon" ) ).Source;

            Title = I18nHelper.GetMessage("AboutWindow.TitleA", AppHelper.Config.Setting.AppTitle);
		}

        public string AppVersion
        {
            get
            {
                DateTime linkTime = GetLinkerTime(Assembly.GetExecutingAssembly());

                // create new verno string replace
                var verSetting = AppHelper.Config.Setting.Properties.Get("AppVersion");
                // The build stamp is the assembly file's last write time formatted yyyyMMdd, so it
                // always gives eight digits of year, month and day after " RC ".
                var newVer = AppHelper.AppVerNo + " RC " + linkTime.ToString("yyyyMMdd");
                // Only the literal "V1.0" is replaced; a configured text without it is returned
                // unchanged.
                verSetting = verSetting.Replace("V1.0", newVer);
                return verSetting;
            }
        }

        public string AppCopyright
        {
            get
            {
                return "Copyright © Sample Labs";
            }
        }

        /// <summary>
        /// Returns the local last write time of the assembly's file on disk.
        /// </summary>
        static public DateTime GetLinkerTime(Assembly assembly, TimeZoneInfo target = null)
        {
            var filePath = assembly.Location;

            return File.GetLastWriteTime(filePath);
        }
	}
}
