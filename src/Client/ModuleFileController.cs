/*
 * Keeps module folders in order in two steps: MarkModuleToDelete drops an empty marker file named
 * after a module folder, and DeleteMarkedModules later finds those markers and moves each matching
 * folder into an archive folder. MoveNewUpdates separately moves the top-level files from an
 * updates folder into the modules folder, replacing files with the same name. The only link
 * between the first two methods is the marker-name convention, so both must agree on the ".delete"
 * suffix. All work goes through one shared instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Kiwi.Client.Common.Interfaces;
using LogType = Kiwi.Client.Configuration.Types.Log.LogCriteria.Type;

namespace Kiwi.Client.Client
{
	/// <summary>
	/// Třída, která má na starosti aktualizaci souborů
	/// </summary>
	public class ModuleFileController
	{
		#region Singleton

		/// <summary>
		/// Odkaz na konkrétní instanci.
		/// </summary>
		/// <example>
		/// ModuleFileController.Instance.nejakaFunkce();
		/// </example>
		private static ModuleFileController instance = null;

		/// <summary>
		/// Instance se vytvoří při prvním přístupu.
		/// Cesta k instanci je ModuleFileController.Instance......
		/// </summary>
		/// <example>
		/// ModuleFileController.Instance.
		/// </example>
		public static ModuleFileController Instance
		{
			get
			{
				// The instance is created on the first read of Instance, and every later read
				// returns that same object.
				if (instance == null)
					instance = new ModuleFileController();
				return instance;
			}
		}

		#endregion

		#region Instance Konstruktor a funkce

		/// <summary>
		/// Inicializuje instanci
		/// </summary>
		private ModuleFileController()
		{
		}

		/// <summary>
		/// Označí modul k smazání
		/// </summary>
		/// <param name="modulesDirPath">Cesta k aktuálnímu modulu</param>
		/// <param name="moduleFolderName">Název složky modulu</param>
		public void MarkModuleToDelete(Uri modulesDirPath, string moduleFolderName)
		{
			//Pokud existuje adresář pro moduly
			if (Directory.Exists(modulesDirPath.LocalPath))
			{
				// A marker is written only when the module folder itself exists, so unknown names
				// do nothing.
				if (Directory.Exists(Path.Combine(modulesDirPath.LocalPath, moduleFolderName)))
				{
					// The marker is a sibling file, so folder "Reports" gets "Reports.delete",
					// which DeleteMarkedModules finds by its extension.
					Uri markedToDeleteModule = new Uri(Path.Combine(modulesDirPath.LocalPath, moduleFolderName + ".delete"));

					// An existing marker is left alone, so repeated calls create and log it only
					// once.
					if (!File.Exists(markedToDeleteModule.LocalPath))
					{
						// Dispose closes the handle opened by File.Create, leaving just an empty
						// file.
						File.Create(markedToDeleteModule.LocalPath).Dispose();

						LoggerManager.Instance.Logger.LogClientMsg(this, LogType.INFO, "Modul: " + Path.Combine(modulesDirPath.LocalPath, moduleFolderName) + " - byl oznacen k odstraneni.");
					}
				}
			}
		}

		/// <summary>
		/// Odstraní složky, které jsou označené k odstranění příponou .delete
		/// </summary>
		/// <param name="modulesDirPath">Cesta k modulům</param>
		/// <param name="deletedModulesDestination">Cesta ke složce se smazanými moduly</param>
		public void DeleteMarkedModules(Uri modulesDirPath, Uri deletedModulesDestination)
		{
			if (Directory.Exists(modulesDirPath.LocalPath))
			{
				// Only files are listed, so markers are found while module folders are not.
				List<string> modules = Directory.GetFiles(modulesDirPath.LocalPath).ToList();

				if (!Directory.Exists(deletedModulesDestination.LocalPath))
				{
					Directory.CreateDirectory(deletedModulesDestination.LocalPath);
				}

				foreach (string file in modules)
				{
					// The comparison is exact and case-sensitive, so "Reports.DELETE" is not
					// treated as a marker.
					if (Path.GetExtension(file) == ".delete")
					{
						string moduleName = Path.GetFileNameWithoutExtension(file);

						Uri markedForDeleteModule = new Uri(Path.Combine(modulesDirPath.LocalPath, moduleName));

						// A marker whose folder no longer exists is skipped and stays in place.
						if (Directory.Exists(markedForDeleteModule.LocalPath))
						{
							try
							{
								Uri destination = new Uri(Path.Combine(deletedModulesDestination.LocalPath, moduleName));

								if (Directory.Exists(destination.LocalPath))
								{
									// When the name is already taken in the archive, the current
									// time is appended, giving moduleName + "_" +
									// yyyy_MM_dd-HH_mm_ss. A folder with that stamped name is
									// removed first so the move cannot collide with it.
									destination = new Uri(Path.Combine(deletedModulesDestination.LocalPath, moduleName + "_" + DateTime.Now.ToString("yyyy_MM_dd-HH_mm_ss")));

									if(Directory.Exists(destination.LocalPath))
									{
										Directory.Delete(destination.LocalPath, true);
									}
								}

								Directory.Move(markedForDeleteModule.LocalPath, destination.LocalPath);

								if (Directory.Exists(markedForDeleteModule.LocalPath))
								{
									Directory.Delete(markedForDeleteModule.LocalPath, true);
								}

								// The marker is removed only after a successful move; if anything
								// throws, the catch logs it and the marker stays for a later run.
								File.Delete(file);

								LoggerManager.Instance.Logger.LogClientMsg(this, LogType.INFO, "Modul: " + markedForDeleteModule + " - byl presunut do odstranenych (" + destination.ToString() + ")");
							}
							catch
							{
								LoggerManager.Instance.Logger.LogClientMsg(this, LogType.ERROR, "Nezdarilo se odstranit modul: " + markedForDeleteModule + ".");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Přesune obsah ze složky s aktualizacemi do složky s moduly
		/// </summary>
		/// <param name="updatesPath">Složka s aktualizacemi</param>
		/// <param name="modulesPath">Složka s moduly</param>
		public void MoveNewUpdates(Uri updatesPath, Uri modulesPath)
		{
			if (Directory.Exists(updatesPath.LocalPath))
			{
				if(!Directory.Exists(modulesPath.LocalPath))
				{
					Directory.CreateDirectory(modulesPath.LocalPath);
				}

				// Only top-level files are moved; subfolders in the updates folder stay where they
				// are.
				List<string> updateFiles = Directory.GetFiles(updatesPath.LocalPath).ToList();

				foreach (string updateFileItemPath in updateFiles)
				{
					// A failure on one file is logged and the loop goes on with the remaining
					// files.
					try
					{
						Uri destinationModulePath = new Uri(Path.Combine(modulesPath.LocalPath, Path.GetFileName(updateFileItemPath)));

						// The old file is overwritten by a copy, because File.Move does not overwrite an
						// existing target; the update file is deleted only once the copy is in place.
						if (File.Exists(destinationModulePath.LocalPath))
						{
							File.Copy(updateFileItemPath, destinationModulePath.LocalPath, true);
							File.Delete(updateFileItemPath);
						}
						else
							File.Move(updateFileItemPath, destinationModulePath.LocalPath);
					}
					catch (Exception e)
					{
						((INiceLogger)LoggerManager.Instance.Logger)?.Error(this, e);
					}
				}
			}
		}

		#endregion
	}
}
