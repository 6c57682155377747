namespace LorsaRa.Data
{
	/// <summary>
	/// An image kept in the data, such as the logo of a company: the bytes of its file.
	/// </summary>
	public class ImageData
	{
		public ImageData(byte[] bytes)
		{
			Bytes = bytes;
		}

		public byte[] Bytes { get; }
	}
}
