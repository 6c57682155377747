using System.IO;

namespace LorsaRa.Common.IO
{
	/// <summary>
	/// Tells whether the application may write where it keeps its files.
	/// </summary>
	public interface IAccessToFilesService
	{
		bool HasWriteAccessToTheFolder(string folder);
	}

	/// <summary>
	/// Tries the access: a file is created in the folder and deleted again.
	/// </summary>
	public class AccessToFilesService : IAccessToFilesService
	{
		public bool HasWriteAccessToTheFolder(string folder)
		{
			if (string.IsNullOrEmpty(folder))
			{
				return false;
			}
			string path = Path.Combine(folder, Path.GetRandomFileName());
			try
			{
				Directory.CreateDirectory(folder);
				File.Create(path).Close();
				File.Delete(path);
				return true;
			}
			catch (IOException)
			{
				return false;
			}
			catch (System.UnauthorizedAccessException)
			{
				return false;
			}
		}
	}
}
