using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI
{
    /// <summary>
    /// State shared by the whole program: the open documents, the plate type the program works
    /// with, the home page, and the recent files and templates it lists.
    /// </summary>
    public static class AppCommon
    {
        private static readonly PcrDocumentCollection pcrDocuments = new PcrDocumentCollection();

        public static ILogger Logger { get; } = LogManager.GetCurrentClassLogger();

        public static PlateType PlateType { get; set; }

        public static PcrDocumentCollection PcrDocuments
        {
            get { return pcrDocuments; }
        }

        public static IHomePage HomePage { get; set; }

        /// <summary>
        /// Recently opened files and templates of the current plate type, newest first.
        /// </summary>
        public static IEnumerable<RecentOpenExperItem> RecentOpenExperItems { get; private set; } = new RecentOpenExperItem[0];

        /// <summary>
        /// Templates kept on this computer for the current plate type.
        /// </summary>
        public static IEnumerable<RecentOpenExperItem> BuildinTemplate { get; private set; } = new RecentOpenExperItem[0];

        /// <summary>
        /// Templates on the upper server; empty unless connected and logged in.
        /// </summary>
        public static IEnumerable<RecentOpenExperItem> BuildinTemplateOnline { get; private set; } = new RecentOpenExperItem[0];

        /// <summary>
        /// Reads the recent files and the template lists again for the current plate type.
        /// </summary>
        public static void LoadRecentFiles()
        {
            int wellCount = (int)PlateType.WellCount;
            var templateService = ServiceHelper.GetExperimentTemplateService();
            RecentOpenExperItems = RecentOpenExperHelper.GetRecentOpenExperItems(wellCount).ToList();
            BuildinTemplate = templateService.GetAllTemplates(wellCount).ToList();
            BuildinTemplateOnline = templateService.GetAllTemplatesOnline().ToList();
        }
    }
}
