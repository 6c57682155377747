/*
 * Copies a plugin's id, version text and enabled flag when constructed, so later changes to the
 * plugin do not alter the record. ToString renders the same three entries through a fresh
 * TextReportBuilder, which gives each plugin its own text block.
 */
using LorsaRa.Common;
using LorsaRa.Common.Bugs;
using BuildingDesign.Plugin;
using System;

namespace BuildingDesign.Bugs
{
    public class PluginInfo : IBugInfo
    {
        public PluginInfo(IPlugin plugin)
        {
            // A null plugin is rejected before any member is read.
            ValidationHelper.ValidateNonNullArgument(plugin, nameof(plugin));
            Name = plugin.Id;
            Version = plugin.Version.ToString();
            IsEnabled = plugin.IsEnabled;
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public bool IsEnabled { get; private set; }


        #region IBugInfo Members

        public void WriteToText(TextReportBuilder builder)
        {
            builder.AddEntry("Name", Name);
            builder.AddEntry("Version", Version);
            builder.AddEntry("Enabled", IsEnabled);
        }
        #endregion

        public override string ToString()
        {
            TextReportBuilder builder = new TextReportBuilder();

            WriteToText(builder);

            return builder.ToString();
        }
    }

}
