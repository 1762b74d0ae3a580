/*
 * Deletes files and folder contents, either on the calling thread or on a task. Each Async method
 * only wraps its synchronous counterpart in Task.Factory.StartNew. DeleteOldUnlessEnoughSpace
 * first checks that the drive holding the path has less free space than the given percentage. Only
 * then does it delete top-level files not accessed for the given number of months. The per-item
 * helpers catch IO, access and security exceptions and log them as warnings, so one locked file
 * does not stop the sweep. The cancellation token is polled between items, and a cancelled run
 * leaves the remaining items untouched.
 */
using Kiwi.Client.Common.Types.Modern;
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Kiwi.Client.Client
{


	/// <summary>
	/// Deletes old files and folder content
	/// </summary>
	internal static class OldFilesHelper
	{
		public enum Strategy
		{
			CreationTime,
			LastAccessTime,
		}

		#region Async

		/// <summary>
		/// Deletes folder content asynchronously if percentFree space is not available
		/// </summary>
		public static Task DeleteOldUnlessEnoughSpaceAsync(FilePath path, int percentFree, int monthsUntilOld, CancellationToken cancellationToken = default)
		{
			// The token is also handed to StartNew, so a token cancelled before the task starts
			// yields a cancelled task that never runs the body.
			return Task.Factory.StartNew(() => DeleteOldUnlessEnoughSpace(path, percentFree, monthsUntilOld, cancellationToken), cancellationToken);
		}

		public static void DeleteOldUnlessEnoughSpace(FilePath path, int percentFree, int monthsUntilOld, CancellationToken cancellationToken)
		{
			// Rejects a null path and any path of zero or one character, such as a bare root.
			if (path == null || path.Path.Length <= 1)
			{
				throw new ArgumentException("path");
			}

			// Zero disables the cleanup. A negative value also deletes nothing, because the
			// free-space comparison can then never be true.
			if (percentFree == 0)
			{
				return;
			}

			try
			{
				// GetPathRoot gives a root such as "C:\" that is compared against DriveInfo names.
				// A root matching no ready drive returns false, so nothing is deleted.
				if (IsDiskFreeSpaceUnderPercent(Path.GetPathRoot(path.Path), percentFree, cancellationToken)) // Only local paths aka e.g. c:/ (or / under Mono)
				{
					// Uses last access time and no exclusions, so every top-level file not read
					// within the period is removed.
					DeleteOlderThan(path, monthsUntilOld, Strategy.LastAccessTime, cancellationToken);
				}

			}
			catch (Exception e)
			{
				// Any failure is logged as an error and swallowed, so the async wrapper's task
				// still completes normally.
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.ERROR, e);
			}
		}

		/// <summary>
		/// Deletes all content of the specified folder asynchronously depending on the specified strategy
		/// </summary>
		public static Task DeleteOlderThanAsync(FilePath path, int monthsUntilOld, Strategy strategy, CancellationToken cancellationToken = default)
		{
			// This wrapper offers no exclusion list, so callers needing exclusions must call
			// DeleteOlderThan directly.
			return Task.Factory.StartNew(() => DeleteOlderThan(path, monthsUntilOld, strategy, cancellationToken), cancellationToken);
		}

		/// <summary>
		/// Deletes all content of the specified folder depending on the specified strategy
		/// </summary>
		public static void DeleteOlderThan(FilePath contentPath, int monthsUntilOld, Strategy strategy, CancellationToken cancellationToken, string[] filesToExclude = null)
		{
			// A missing folder is a silent no-op.
			if (!Directory.Exists(contentPath))
			{
				return;
			}

			// Only files directly in the folder are visited; subfolders and their contents are
			// never touched.
			var fileList = Directory.EnumerateFiles(contentPath);

			// The cutoff is the current local time minus the months. AddMonths clamps the day, so
			// the 31st moved into a 30-day month lands on the 30th.
			DateTime date = DateTime.Now.AddMonths(-monthsUntilOld);

			foreach (var item in fileList)
			{
				if (cancellationToken.IsCancellationRequested) return;

				// EnumerateFiles yields full paths, so exclusion entries must be full paths in the
				// same form. They are matched case-insensitively using the current culture.
				if (IsExcluded(item, filesToExclude)) continue;

				// The result is ignored; failures have already been logged inside the helper.
				TryDeleteFileIfOlderThan(item, date, strategy);
			}
		}

		/// <summary>
		/// Deletes all content of the specified folders asynchronously
		/// </summary>
		public static Task DeleteContentAsync(FilePath[] paths, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Factory.StartNew(() => DeleteContent(paths, cancellationToken), cancellationToken);
		}

		/// <summary>
		/// Deletes all content of the specified folder asynchronously
		/// </summary>
		public static Task DeleteContentAsync(FilePath path, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Factory.StartNew(() => DeleteContent(path, cancellationToken), cancellationToken);
		}

		/// <summary>
		/// Deletes all files of the specified folder asynchronously
		/// </summary>
		public static Task CleanupFolderAsync(FilePath folder, CancellationToken token)
		{
			// The token is not passed to StartNew, so the task always starts and CleanupFolder
			// checks cancellation before each file.
			return Task.Factory.StartNew(() => CleanupFolder(folder, null, token));
		}

		/// <summary>
		/// Deletes all files of the specified folder matching the filter pattern asynchronously
		/// </summary>
		public static Task CleanupFolderAsync(FilePath folder, string filterPattern, CancellationToken token)
		{
			return Task.Factory.StartNew(() => CleanupFolder(folder, filterPattern, token));
		}

		#endregion

		#region Private Functions

		/// <summary>
		/// Deletes all content of the specified folders
		/// </summary>
		private static void DeleteContent(FilePath[] paths, CancellationToken cancellationToken)
		{
			// Folders are processed in order. After a cancellation, each later folder returns at
			// its first item check.
			foreach (FilePath filePath in paths)
			{
				DeleteContent(filePath, cancellationToken);
			}
		}

		private static void DeleteContent(FilePath contentPath, CancellationToken cancellationToken)
		{
			if (!Directory.Exists(contentPath))
			{
				return;
			}

			// Subfolders are removed recursively first, then the loose files. The folder itself is
			// kept.
			var directoryList = Directory.EnumerateDirectories(contentPath);

			foreach (var item in directoryList)
			{
				if (cancellationToken.IsCancellationRequested) return;

				TryDeleteDirectory(item);
			}

			var fileList = Directory.EnumerateFiles(contentPath);

			foreach (var item in fileList)
			{
				if (cancellationToken.IsCancellationRequested) return;

				TryDeleteFile(item);
			}
		}


		/// <summary>
		/// Checks if the specified item is excluded through the exclusions array
		/// </summary>
		private static bool IsExcluded(string item, string[] exclusions)
		{
			// A null list or item means nothing is excluded.
			if (exclusions == null || item == null)
			{
				return false;
			}

			foreach (var excludeItem in exclusions)
			{
				if (item.Equals(excludeItem, StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		private static bool IsDiskFreeSpaceUnderPercent(string driveName, int percentFree, CancellationToken cancellationToken)
		{
			var drives = DriveInfo.GetDrives();
			foreach (var d in drives)
			{
				if (cancellationToken.IsCancellationRequested) return false;

				if (d.IsReady && string.Equals(d.Name, driveName, StringComparison.OrdinalIgnoreCase))
				{
					// True when free space is below the percentage of capacity. For example, 500
					// GB total at 10 gives a 50 GB threshold, so 40 GB free returns true.
					// Multiplying before dividing keeps integer precision.
					return d.TotalSize * percentFree / 100 > d.TotalFreeSpace;
				}
			}

			// No ready drive with a matching name, or a cancellation, reports enough space.
			return false;
		}

		/// <summary>
		/// Returns true whenever the strategy was evaluated, whether or not the file was old enough
		/// to delete. It returns false only after a logged exception or for a strategy value
		/// outside the two cases.
		/// </summary>
		private static bool TryDeleteFileIfOlderThan(FilePath filePath, DateTime date, Strategy checkStrategy)
		{
			try
			{
				var fileInfo = new FileInfo(filePath);

				switch (checkStrategy)
				{
					case Strategy.CreationTime:
						if (fileInfo.CreationTime < date)
							fileInfo.Delete();
						return true;

					case Strategy.LastAccessTime:
						if (fileInfo.LastAccessTime < date)
							fileInfo.Delete();
						return true;
				}
			}
			catch (IOException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}
			catch (UnauthorizedAccessException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}
			catch (SecurityException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}

			return false;
		}

		/// <summary>
		/// A file that no longer exists counts as success.
		/// </summary>
		private static bool TryDeleteFile(FilePath filePath)
		{
			try
			{
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}
			}
			catch (IOException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}
			catch (UnauthorizedAccessException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}
			catch (SecurityException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}

			return true;
		}

		private static bool TryDeleteDirectory(string path)
		{
			try
			{
				if (Directory.Exists(path))
				{
					// Recursive delete: the directory and everything beneath it goes in one call.
					Directory.Delete(path, true);
				}
			}
			catch (IOException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}
			catch (UnauthorizedAccessException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}
			catch (SecurityException e)
			{
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);
				return false;
			}

			return true;
		}

		private static void CleanupFolder(FilePath folder, string filterPattern, CancellationToken token)
		{
			try
			{
				// A null pattern matches every file. Subfolders are not searched.
				if (filterPattern == null) filterPattern = "*";
				if (!Directory.Exists(folder)) return;

				// GetFiles builds the whole list before any deletion, so the loop does not
				// enumerate a folder it is changing.
				var files = Directory.GetFiles(folder, filterPattern);

				foreach (var file in files)
				{
					if (token.IsCancellationRequested) return;

					TryDeleteFile(file);
				}
			}
			catch (Exception e)
			{
				// Errors such as an invalid pattern or a vanished folder are logged as warnings,
				// and the task completes normally.
				LoggerManager.Instance.Logger.LogClientMsg(typeof(OldFilesHelper), Kiwi.Client.Configuration.Types.Log.LogCriteria.Type.WARN, e);

			}
		}

		#endregion Private Functions
	}
}
