/*
 * Describes one entry in a list of recently opened experiments or templates: its file path,
 * optional template category and name, when it was opened, and an optional template Id,
 * online-list flag and well count. The five constructors differ only in which of these they fill.
 * Each constructor stamps OpenDate with the local time of creation, and any number that isn't
 * passed stays 0.
 */
using System;
using System.IO;

namespace Qualero.LineGene.Services
{
    public class RecentOpenExperItem
    {
        public string TemplateCategory { get; private set; }
        public string TemplateName { get; private set; }
        public string FilePath { get; private set; }
        public DateTime OpenDate { get; set; }
        public bool IsOnlineList { get; set; }
        public int TemplateID { get; set; }
        public int WellCount { get; set; }

        public RecentOpenExperItem(string filePath, string templateCategory,string templateName)
        {
            this.FilePath = filePath;
            this.TemplateCategory = templateCategory;
            this.TemplateName = templateName;
            this.OpenDate = DateTime.Now;
        }

        public RecentOpenExperItem(string filePath, string templateCategory, string templateName, int wellCount)
        {
            this.FilePath = filePath;
            this.TemplateCategory = templateCategory;
            this.TemplateName = templateName;
            this.OpenDate = DateTime.Now;
            this.WellCount = wellCount;
        }

        public RecentOpenExperItem(string filePath, string templateCategory, string templateName,int templateID, bool isOnlineList)
        {
            this.TemplateID = templateID;
            this.IsOnlineList = isOnlineList;
            this.FilePath = filePath;
            this.TemplateCategory = templateCategory;
            this.TemplateName = templateName;
            this.OpenDate = DateTime.Now;
        }

        /// <summary>
        /// With no category given, TemplateName is the file name taken from the path. For example,
        /// "data/run1.xml" gives "run1.xml", and IsTemplate then returns false.
        /// </summary>
        public RecentOpenExperItem(string filePath)
        {
            this.FilePath = filePath;
            this.OpenDate = DateTime.Now;
            this.TemplateName = Path.GetFileName(filePath);
        }

        public RecentOpenExperItem(string filePath,int wellCount)
        {
            this.FilePath = filePath;
            this.OpenDate = DateTime.Now;
            this.TemplateName = Path.GetFileName(filePath);
            this.WellCount = wellCount;
        }

        /// <summary>
        /// True only when a non-empty template category was supplied. The path-only constructors
        /// leave the category null, so items built by them return false.
        /// </summary>
        public bool IsTemplate()
        {
            return !string.IsNullOrEmpty(TemplateCategory);
        }
    }
}
