/*
 * Property-grid attributes whose display name and category text are looked up as localized
 * messages. The key passed to the constructor is added after a fixed prefix.
 */
using System;
using System.ComponentModel;
using Qualero.LineGene;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 属性表里的属性名: 消息 "ReportDesigner.Property.&lt;键&gt;".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        public LocalizedDisplayNameAttribute(string key)
            : base(key)
        {
        }

        public override string DisplayName
        {
            // The lookup runs on every read, so the text follows whatever message provider is
            // registered at that moment. DisplayNameValue holds the raw key given to the base
            // constructor.
            get { return I18nHelper.GetMessage("ReportDesigner.Property." + DisplayNameValue); }
        }
    }

    /// <summary>
    /// 属性表里的分类: 消息 "ReportDesigner.Category.&lt;键&gt;".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LocalizedCategoryAttribute : CategoryAttribute
    {
        public const string Layout = "Layout";
        public const string Appearance = "Appearance";
        public const string Data = "Data";

        public LocalizedCategoryAttribute(string key)
            : base(key)
        {
        }

        protected override string GetLocalizedString(string value)
        {
            // The base attribute calls this with the raw key when it needs the category text to
            // show.
            return I18nHelper.GetMessage("ReportDesigner.Category." + value);
        }
    }
}
