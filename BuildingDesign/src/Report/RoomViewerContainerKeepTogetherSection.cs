/*
 * Applies keep-together only when the section's first RoomViewerContainer holds exactly one row
 * group with one row. With no container, or any other row layout, the base step is skipped.
 */
using LorsaRa.Common;
using LorsaRa.Modelling.WPF.Reports;
using System.Linq;

namespace BuildingDesign.Report;

/// <summary>
/// Container of one RoomViewContainer
/// </summary>
/// <seealso cref="LorsaRa.Modelling.WPF.Reports.SceneViewerContainer3D" />
public class RoomViewerContainerKeepToGetherSection : LorsaRa.UI.WPF.Reports.KeepTogetherSection
	{
	public override void OnFlowDocumentReady()
		{
		var roomViewerContainer = this.Blocks.OfType<RoomViewerContainer>().FirstOrDefault();

		if (roomViewerContainer is null)
			return;

		// The container is readied before its rows are counted.
		roomViewerContainer.OnFlowDocumentReady();

		// Dont allow pagination in the RoomViewerContainer
		if (roomViewerContainer.RowGroups.Count != 1 ||
			roomViewerContainer.RowGroups[0].Rows.Count != 1)
			return;

		base.OnFlowDocumentReady();
		}
	}
