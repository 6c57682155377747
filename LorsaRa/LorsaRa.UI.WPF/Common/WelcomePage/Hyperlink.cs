namespace LorsaRa.Common.WelcomePage
{
	/// <summary>
	/// A link of the welcome page: where it leads, its tool tip and a tag telling what it is.
	/// </summary>
	public class Hyperlink
	{
		public string NavigateUri { get; set; }

		public string ToolTip { get; set; }

		public string Tag { get; set; }

		public override string ToString() => ToolTip ?? NavigateUri;
	}
}
