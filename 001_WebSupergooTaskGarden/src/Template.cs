using System;
using System.IO;
using WebSupergoo.TaskGarden.Windows;

namespace WebSupergoo.TaskGarden
{
	/// <summary>
	///  The image worker processes are started from: this assembly, which runs as a worker when it
	///  is given arguments. One Template may serve many instances, as a Pool's does.
	/// </summary>
	public sealed class Template: IDisposable
	{
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		/// <summary>
		///  A fresh copy of the image, named as the assembly, in a folder of its own below the
		///  Template's folder: each worker deletes its own copy when it ends.
		/// </summary>
		internal string FileName
		{
			get
			{
				string image = typeof(Template).Assembly.Location;
				string folder = Directory.CreateDirectory(Path.Combine(_folder, Guid.NewGuid().ToString("N"))).FullName;
				string fileName = Path.Combine(folder, Path.GetFileName(image));
				File.Copy(image, fileName);
				return fileName;
			}
		}
		/// <summary>
		///  Deletes the Template's folder and what is left in it.
		/// </summary>
		public void Dispose()
		{
			FileDeleter.DeleteSilently(_folder);
		}
	}
}
