/*
 * Keeps the client's registry of loaded modules, built from a fixed set of assemblies plus one
 * module per subfolder of the modules directory. FirstLoadModules must run first: it stores the
 * assemblies and folder path that every later reload reads, applies pending file changes through
 * ModuleFileController, and then reloads. Reloads rebuild the module sets while holding
 * _loadedModulesLock, merge them, and wrap each export in a LoadedModule<T> entry.
 * FolderLoadedModules hands out copies of that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Kiwi.Client.Configuration.Types.Log;
using Kiwi.Client.Modules.Interfaces.Base.Interfaces;
using Kiwi.Client.Modules.Interfaces.Communicators.Interfaces;
using Kiwi.Client.Modules.Interfaces.Controller.Interfaces;
using Kiwi.Client.Modules.Interfaces.IO.Interfaces;
using Kiwi.Client.Modules.Interfaces.Logics.Interfaces;
using Kiwi.Client.Modules.Interfaces.Media.Interfaces;
using Kiwi.Client.Modules.Interfaces.Tasks.Interfaces;

namespace Kiwi.Client.Client.Modules
{
  internal class ModuleLoading
  {
    /// <summary>
    /// Holds the modules composed from _assemblies; only ReloadModules replaces it, so
    /// ReloadFolderModules keeps reusing it.
    /// </summary>
    private Modules _assemblyModules = new Modules();
    private Assembly[] _assemblies;
    private Uri _modulesDirPath;
    private Modules _folderModules = new Modules();
    /// <summary>
    /// Holds entries for both assembly and folder modules, not only folder modules; it is read and
    /// rebuilt only while _loadedModulesLock is held.
    /// </summary>
    private readonly List<ILoadedModule> _loadedModules = new List<ILoadedModule>();
    private readonly object _loadedModulesLock = new object();

    /// <summary>
    /// Returns loaded modules (if some loaded!).
    /// </summary>
    public ILoadedModule[] FolderLoadedModules
    {
      get
      {
        lock (_loadedModulesLock)
        {
          // Returns a copy so that callers can enumerate it after the lock is released, even while
          // a reload clears and refills the list.
          return _loadedModules.ToArray();
        }
      }
    }

    /// <summary>
    /// Nahodi modules ve slozce - smaze odstranene modules, updatne updatovane, etc.
    ///             sBase.i načte loaded modules.
    /// </summary>
    public void FirstLoadModules(Assembly[] assemblies, Uri modulesDirPath, Uri moduleUpdatesDirPath, Uri deletedModulesDirPath)
    {
      _modulesDirPath = modulesDirPath;
      _assemblies = assemblies;

      // Both file operations finish before ReloadModules runs, so the catalogs see the folder as
      // these calls leave it.
      ModuleFileController.Instance.DeleteMarkedModules(_modulesDirPath, deletedModulesDirPath);
      ModuleFileController.Instance.MoveNewUpdates(moduleUpdatesDirPath, _modulesDirPath);

      ReloadModules();
    }

    /// <summary>
    /// Nevygeneruje DLL.
    /// </summary>
    public void ReloadModules()
    {
      lock (_loadedModulesLock)
      {
        // _assemblyModules is replaced next because LoadModulesFromAssemblies only calls
        // AddModules on the existing object and never resets it.
        _loadedModules.Clear();
        _assemblyModules = new Modules();
        LoadModulesFromAssemblies(_assemblies);
        ReloadFolderModulesImpl();
      }
    }
    /// <summary>
    /// Nevygeneruje DLL.
    /// </summary>
    public void ReloadFolderModules()
    {
      lock (_loadedModulesLock)
      {
        ReloadFolderModulesImpl();
      }
    }

    private Modules GetModules()
    {
      var result = new Modules();

      result.AddModules(_assemblyModules);
      result.AddModules(_folderModules);

      return result;
    }

    /// <summary>
    /// Nevygeneruje DLL.
    /// </summary>
    private void ReloadFolderModulesImpl()
    {
      // Callers already hold _loadedModulesLock; the folder set is rebuilt from scratch, and the
      // list is then recreated from both sets.
      _folderModules = new Modules();
      LoadModulesFromFolder(_modulesDirPath);
      CreateFolderLoadedModules();
    }

    private void LoadModulesFromAssemblies(IEnumerable<Assembly> assemblies)
    {
      // Assemblies that fail to compose or export nothing are logged and skipped; unlike folder
      // modules, they are not marked for deletion.
      foreach (var assembly in assemblies)
      {
        var moduleLoader = new ModuleLoader();
        var loadedModule = moduleLoader.LoadFromAssembly(assembly);
        if (loadedModule == null)
        {
          LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, "Chyba pri nacitani modulu z assembly: " + assembly.FullName + ".");
          continue;
        }

        if (loadedModule.TotalCount == 0)
        {
          LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, "V assembly '" + assembly.FullName + "' nebyl nalezen zadny modul.");
          continue;
        }

        _assemblyModules.AddModules(loadedModule);
      }
    }

    private void LoadModulesFromFolder(Uri modulesDirPath)
    {
      // A missing modules directory is not an error: _folderModules stays empty and only assembly
      // modules get listed.
      if (!Directory.Exists(modulesDirPath.LocalPath))
        return;

      // Each immediate subfolder is loaded as its own module. For example, if A's DLLs export two
      // modules and B fails to compose, A contributes two entries while B is logged and marked.
      var moduleFoldersNames = Directory.GetDirectories(modulesDirPath.LocalPath).ToList();
      foreach (var moduleFolderPath in moduleFoldersNames)
      {
        var moduleFolderName = Path.GetFileName(moduleFolderPath);
        if (moduleFolderName == null)
          throw new ArgumentNullException("moduleFolderName");

        var moduleLoader = new ModuleLoader();
        var folderUri = new Uri(Path.Combine(modulesDirPath.LocalPath, moduleFolderName));
        var loadedModule = moduleLoader.LoadFromFolder(folderUri);
        if (loadedModule == null)
        {
          LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, "Chyba pri nacitani modulu ve slozce: " + folderUri + ". Pravdepodobne vadny modul.");
          // The mark is made against the same directory that FirstLoadModules later passes to
          // DeleteMarkedModules.
          ModuleFileController.Instance.MarkModuleToDelete(modulesDirPath, moduleFolderName);
          continue;
        }

        if (loadedModule.TotalCount == 0)
        {
          LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, "Ve slozce '" + folderUri + "' nebyl nalezen zadny modul.");
          ModuleFileController.Instance.MarkModuleToDelete(modulesDirPath, moduleFolderName);
          continue;
        }

        _folderModules.AddModules(loadedModule);
      }
    }

    private void CreateFolderLoadedModules()
    {
      _loadedModules.Clear();
      var loadedModules = GetModules();

      // The array is dynamic so that each category's runtime element type, such as
      // Lazy<IClientMediaModule, IClientModuleData>, binds T in the helper call, giving a
      // LoadedModule<T> typed per category from one loop; the entries follow this category order.
      foreach (dynamic category in new dynamic[] { loadedModules.CommunicationHighLevelModules, loadedModules.CommunicationLowLevelModules, loadedModules.IoModules, loadedModules.LogicModules, loadedModules.MediaModules, loadedModules.VisualControllerModules, loadedModules.TaskModules })
      {
        foreach (var module in category)
        {
          HlpAddFoundModuleToFolderLoadedModules(module);
        }
      }
    }

    private void HlpAddFoundModuleToFolderLoadedModules<T>(Lazy<T, IClientModuleData> module)
      where T : IClientModuleBase
    {
      _loadedModules.Add(new LoadedModule<T>(module));
    }

  }
}
