/*
 * Holds the report's ordered tree of Items, restores it from stored data with version-dependent
 * fallbacks, and derives table-of-contents page ranges from the current report template. The
 * Activator reads Items and resets page-break flags for files before version 58. It returns
 * default settings when reading throws, when no items are read, or when the file predates version
 * 35. Items are registered for sub-change tracking in the constructor and again on each clone, so
 * each instance tracks its own list.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Reports;
using LorsaRa.Common.XML;
using LorsaRa.UI.WPF.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BuildingDesign.Report
{
    public class ReportSettings : LorsaRa.Common.Reports.ReportSettingsData
    {
        public class Activator : ReportSettingsData.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                NotifyChangeList<Item> items = null;
                try
                {
                    items = data.GetPropertyValue<NotifyChangeList<Item>>("Items", null);
                    // The reset applies to nested items too, but only to the "ComputationOverview"
                    // item and to items that carry a viewer height.
                    if (!(items is null) && data.Reader.Version < 58) //For back compatibility, "ItemId change (plus values added for all items in Report.xml)"
                    {
                        foreach (Item item in items.SelectMany(i => i.ThisAndAllChildren()))
                        {
                            if (item.Id == "ComputationOverview" || item.Contains(Helper.ViewerHeightProperty))
                            {
                                item.NeedsWholePage = false;
                                item.StartAtNewPage = false;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ApplicationLog.Instance.AddException(e);
                    items = null;
                }

                // Files before version 35 lose their stored items even when they were read
                // successfully.
                if (items is null || data.Reader.Version < 35) //From this version on new text templates
                    return new ReportSettings();

                return new ReportSettings(items);
            }
        }

        public ReportSettings(NotifyChangeList<Item> items)
        {
            PageBorderKeys = [Helper.PageBorderTemplateKey];

            Items = items;
            RegisterSubChange(true, Items, nameof(Items));
        }
        public ReportSettings() : this(new(true))
        {
        }

        public NotifyChangeList<Item> Items { get; private set; }

        public IList<ResourceKey> PageBorderKeys { get; private set; }

        /// <summary>
        /// Takes 45% of the usable page height, rounded down to a multiple of 10. For example, 1010
        /// gives 454.5, which becomes 450.
        /// </summary>
        public double SceneViewerHeight => Math.Floor(this.ActualPageWithoutMarginAndBorderSize.Height * 0.45 / 10) * 10;

        public bool TableOfContentItemIsEnabled
        {
            get
            {
                Item item = TableOfContentItem;
                return item is not null && item.IsEnabled;
            }
        }

        /// <summary>
        /// Only top-level items are searched, and the first match wins.
        /// </summary>
        public Item TableOfContentItem => Items.FirstOrDefault(i => i.Id == "TableOfContent");

        public static readonly LorsaRa.Common.PropertyDefinitions.IProperty ItemsProperty;
        static ReportSettings()
        {
            ItemsProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ReportSettings>(nameof(Items), true, false, null);
            LorsaRa.Common.Metadata.Group[ItemsProperty.Metadata] = Properties.Resources.Group_ReportSettings;
            LorsaRa.Common.Metadata.Name[ItemsProperty.Metadata] = Properties.Resources.Report_Items;
            // The Items property is described for display but marked as not editable.
            LorsaRa.Common.Metadata.IsEnabled[ItemsProperty.Metadata] = false;
        }

        public override IEnumerable<LorsaRa.Common.PropertyDefinitions.IProperty> AvailableProperties => base.AvailableProperties.Concat([ItemsProperty]);

        /// <summary>
        /// Returns -1/-1 when there is no enabled table of contents or no current template, and 0/0
        /// when the table of contents is the last item. Otherwise the range starts at the table of
        /// contents' page and runs up to the first later page that shows any data context other
        /// than the report or that item. For example, with the table of contents on page 2, only it
        /// on page 3 and another item on page 4, the result is start 2, length 2.
        /// </summary>
        public void GetTableOfContentPageData(out int startIndex, out int length)
        {
            ReportTemplate template = LorsaRa.UI.WPF.Reports.Report.Current?.Template;
            int tocIndex = Items.IndexOf(i => i.IsEnabled && i.Id == "TableOfContent", true);
            if (tocIndex < 0 || template is null)
            {
                startIndex = -1;
                length = -1;
                return;
            }

            if (Items.Count - 1 == tocIndex)
            {
                startIndex = 0;
                length = 0;
                return;
            }

            Item tableOfContentItem = Items[tocIndex];
            startIndex = TableOfContent.GetPageIndex(tableOfContentItem, template);
            int end = startIndex + 1;

            for (int p = startIndex + 1; p < template.PageCount; p++)
            {
                if (template.PageIndexToDataContexts.TryGetValue(p, out IList<object> pageDataContexts))
                    if (pageDataContexts.Any(v => v is not LorsaRa.UI.WPF.Reports.Report && v != tableOfContentItem))
                    {
                        end = p;
                        break;
                    }
            }

            // If no later page shows other content, end stays at start + 1, so the length is 1.
            length = Math.Max(1, end - startIndex);
        }

        public IEnumerable<Item> AllItems() => Items.SelectMany(i => i.ThisAndAllChildren());

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);

            // Only Items is written beyond the base data; PageBorderKeys is rebuilt by the
            // constructor instead.
            data.AddArray(Items, nameof(Items));
        }

        protected override object DoClone(object context)
        {
            ReportSettings reportSettings = base.DoClone(context) as ReportSettings;
            // The clone gets its own copy of the list and registers it, so changes to the copy are
            // tracked on the clone rather than on the original.
            reportSettings.Items = Items.Clone() as NotifyChangeList<Item>;
            reportSettings.RegisterSubChange(true, reportSettings.Items, nameof(Items));
            return reportSettings;
        }
    }
}
