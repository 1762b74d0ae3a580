/*
 * Builds module sets through MEF. Each load creates a catalog over either one folder's DLLs or one
 * assembly, composes a fresh Modules object so that its seven ImportMany properties receive lazy
 * exports with IClientModuleData metadata, and then disposes the catalog. Both loaders log any
 * exception as CRITICAL and return null instead of throwing. Callers therefore treat null as a
 * failed load and a TotalCount of zero as a load that found nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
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
  internal class ModuleLoader
  {
    /// <summary>
    /// Contains loaded modules
    /// </summary>
    public class Modules
    {
      /// <summary>
      /// Sums the export entries across all seven categories; counting the Lazy wrappers does not
      /// create module instances. Read it only after composition has assigned the ImportMany
      /// properties.
      /// </summary>
      public int TotalCount
      {
        get
        {
          return 0
            + CommunicationLowLevelModules.Count()
            + CommunicationHighLevelModules.Count()
            + IoModules.Count()
            + LogicModules.Count()
            + MediaModules.Count()
            + VisualControllerModules.Count()
            + TaskModules.Count();
        }
      }

      /// <summary>
      /// Each property receives every export of its contract type together with its metadata, and a
      /// category with no matches ends up as an empty collection.
      /// </summary>
      [ImportMany(typeof(IClientMediaModule))]
      public IEnumerable<Lazy<IClientMediaModule, IClientModuleData>> MediaModules { get; set; }
      [ImportMany(typeof(IClientCommunicationLowLevelModule))]
      public IEnumerable<Lazy<IClientCommunicationLowLevelModule, IClientModuleData>> CommunicationLowLevelModules { get; set; }
      [ImportMany(typeof(IClientCommunicationHighLevelModule))]
      public IEnumerable<Lazy<IClientCommunicationHighLevelModule, IClientModuleData>> CommunicationHighLevelModules { get; set; }
      [ImportMany(typeof(IClientIOModule))]
      public IEnumerable<Lazy<IClientIOModule, IClientModuleData>> IoModules { get; set; }
      [ImportMany(typeof(IClientLogicModule))]
      public IEnumerable<Lazy<IClientLogicModule, IClientModuleData>> LogicModules { get; set; }
      [ImportMany(typeof(IClientControllerModule))]
      public IEnumerable<Lazy<IClientControllerModule, IClientModuleData>> VisualControllerModules { get; set; }
      [ImportMany(typeof(IClientTaskModule))]
      public IEnumerable<Lazy<IClientTaskModule, IClientModuleData>> TaskModules { get; set; }
    }

    /// <summary>
    /// Nevygeneruje DLL.
    /// </summary>
    public Modules LoadFromFolder(Uri folder)
    {
      // DirectoryCatalog scans only the top level of this folder for *.dll files, so assemblies in
      // nested subfolders are not picked up.
      var catalog = new DirectoryCatalog(folder.LocalPath);
      var container = new TransientCompositionContainer(catalog);
      var modules = new Modules();
      try
      {
        container.ComposeParts(modules);
        return modules;
      }
      catch (CompositionException compositionException)
      {
        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, compositionException);
      }
      catch (ReflectionTypeLoadException typeLoadException)
      {
        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, typeLoadException);
      }
      catch(Exception e)
      {
        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, e);
      }
      finally
      {
        // Runs on both paths after the return value has been computed, so the catalog is disposed
        // even when modules is returned.
        catalog.Dispose();
      }
      return null;
    }

    /// <summary>
    /// Follows the same flow as LoadFromFolder, but the catalog covers only the types of the given
    /// assembly, so each call yields that assembly's exports or null on failure.
    /// </summary>
    public Modules LoadFromAssembly(Assembly assembly)
    {
      var catalog = new AssemblyCatalog(assembly);
      var container = new TransientCompositionContainer(catalog);
      var modules = new Modules();
      try
      {
        container.ComposeParts(modules);
        return modules;
      }
      catch (CompositionException compositionException)
      {
        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, compositionException);
      }
      catch (ReflectionTypeLoadException typeLoadException)
      {
        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, typeLoadException);
      }
      catch (Exception e)
      {
        LoggerManager.Instance.Logger.LogClientMsg(this, LogCriteria.Type.CRITICAL, e);
      }
      finally
      {
        catalog.Dispose();
      }
      return null;
    }

  }
}
